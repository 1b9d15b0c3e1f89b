/*
 * Runs the external bess.exe solver on a problem file. The input is copied to a fixed Problem.txt
 * at the root of the current drive, and the solver runs with its standard output captured and
 * echoed to the console. The Problem_sol.txt it leaves is then copied beside the input under a
 * name that clashes with no existing file. Both temporary files are deleted and the captured
 * output is returned.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Bess
{
    public static class BessExe
    {
        private static readonly string bessPath = @"\Bess\" + "bess.exe";

        private static readonly string defaultName = "Problem";

        public static string Execute(string filePath)
        {
            // Forward slashes become backslashes so that the LastIndexOf search below finds the
            // directory split.
            filePath = filePath.Replace("/", @"\");

            if (!File.Exists(filePath))
            {
                throw new Exception($"XXX");
            }

            if (File.Exists(@"\" + defaultName + ".txt"))
            {
                File.Delete(@"\" + defaultName + ".txt");
            }
            File.Copy(filePath, @"\" + defaultName + ".txt");

            ProcessStartInfo start = new ProcessStartInfo(bessPath);
            start.WindowStyle = ProcessWindowStyle.Minimized;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;

            string output = "";
            using (Process process = Process.Start(start))
            {
                using (StreamReader reader = process.StandardOutput)
                {
                    string result = reader.ReadToEnd();
                    Console.Write(result);
                    output += result;
                }
            }

            int index = filePath.LastIndexOf(@"\");
            // The last four characters are dropped as the extension, so C:\p\x.txt gives index 4
            // and name x.
            string fileName = filePath.Substring(index + 1, filePath.Length - index - 5);
            filePath = filePath.Substring(0, index + 1);
            fileName += ("_sol");
            if (File.Exists(filePath + fileName + ".txt"))
            {
                int i = 1;
                // This finds the first free numeric suffix: with x_sol.txt and x_sol_1.txt
                // present, the name becomes x_sol_2.
                for (; File.Exists(filePath + fileName + "_" + i.ToString() + ".txt"); i++)
                {
                }
                fileName = fileName + "_" + i.ToString();
            }
            File.Copy(@"\" + defaultName + "_sol.txt", filePath + fileName + ".txt");
            File.Delete(@"\" + defaultName + ".txt");
            File.Delete(@"\" + defaultName + "_sol.txt");

            return output;
        }
    }
}
