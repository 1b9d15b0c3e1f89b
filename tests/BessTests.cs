/*
 * Writes small problem files into fresh temporary folders and checks that BessExe solves them
 * without losing earlier solutions, and that ReadSolution reads their symbols and builds the
 * program code from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bess;
using Type;
using Xunit;

public class BessTests
{
    private static string Problem(string body)
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "problem.txt");
        // The body is wrapped in PROBLEM tags, and each caller supplies its own SYMBOLS section.
        File.WriteAllText(path, "<PROBLEM>\n" + body + "</PROBLEM>\n");
        return path;
    }

    [Fact]
    public void SolverSolutionIsCopiedBesideAndReadBack()
    {
        string problem = Problem("<SYMBOLS>\nAUT_T1 : Known;\nb : Unknown;\nc : Bound;\n</SYMBOLS>\nAUT_T1 := a AND b;\n");
        BessExe.Execute(problem);
        // After the second run, problem_sol_1.txt sits beside problem_sol.txt, as the next assert
        // checks.
        BessExe.Execute(problem);
        string solution = Path.Combine(Path.GetDirectoryName(problem), "problem_sol.txt");
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(problem), "problem_sol_1.txt")));

        ReadSolution reader = new ReadSolution();
        Dictionary<string, Variable> variables = reader.Read(solution);
        Assert.Equal(new[] { "AUT_T1", "b" }, variables.Keys);
        Assert.Equal(IOEnum.Knows, variables["AUT_T1"].IO);
        Assert.Equal(IOEnum.Unknown, variables["b"].IO);
        Assert.Equal(TypeEnum.TypeBool, variables["b"].Type);
        // Only the Known and Unknown symbols are kept, and the assignment gains AND NOT init.
        Assert.Equal("\n\nAUT_T1  := ( a AND b) AND NOT init;\n\n", reader.GetCode(new Dictionary<string, List<HashSet<string>>>()));
    }

    [Fact]
    public void CodeStartsWithInitialConditionsAndEndsWithPreviousValues()
    {
        // As the expected text shows, GT1p, which has a GT1pi symbol, gets OR init while GT2p gets
        // AND NOT init, and both copy their base symbol at the end.
        string problem = Problem("<SYMBOLS>\nGT1 : Known;\nGT1p : Unknown;\nGT1pi : Known;\nGT2 : Known;\nGT2p : Known;\n</SYMBOLS>\nAUT_T2:=GT1 OR c;\n#IC_T1:=a;\n");
        ReadSolution reader = new ReadSolution();
        reader.Read(problem);
        Assert.Equal("IC_T1 := a;\n\n" +
            "GT1p := GT1p OR init;\nGT2p := GT2p AND NOT init;\n\n" +
            "AUT_T2 := (GT1 OR c) AND NOT init;\n\n" +
            "GT1p := GT1;\nGT2p := GT2;\n", reader.GetCode(new Dictionary<string, List<HashSet<string>>>()));
    }

    [Fact]
    public void MissingProblemIsRefused()
    {
        // A missing problem file throws a plain Exception.
        Assert.Throws<Exception>(() => BessExe.Execute("/tmp/no_such_problem.txt"));
    }
}
