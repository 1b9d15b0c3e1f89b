/*
 * Combines the variables read from the FIO and SFC sources into one final dictionary, reports
 * mismatches between them, makes alternative names fit the naming limits, and checks the
 * configured I/O ranges for overlap. Merge drives all of it: the optional port checks run first,
 * then inputs, outputs and memory variables are copied into finalVariables, and last every final
 * variable's alternative name is rewritten. All findings come back as one newline-separated text
 * of localised messages. finalVariables is the caller's own dictionary, so entries added here, and
 * IO or AlternativeName values changed here, stay visible to the caller.
 */
using System;
using System.Collections.Generic;
using LanguageClass;

namespace GReSTIC
{
    // All function comparing and checking variable consistency between both files.
    internal class FIOSFCFusion
    {
        /// <summary>
        /// Upper bound on an alternative name's length, numeric suffix included.
        /// </summary>
        private const int MAX_VAR_LENGHT = 32;
        private readonly Dictionary<string, Type.Variable> FIOVariables;
        /// <summary>
        /// The constructor keeps the caller's reference, so merged entries land in the caller's
        /// dictionary; keys already present are never overwritten.
        /// </summary>
        private readonly Dictionary<string, Type.Variable> finalVariables;

        private readonly Dictionary<string, Type.Variable> SFCVariables;

        internal FIOSFCFusion(Dictionary<string, Type.Variable> FIOVariables,
                              Dictionary<string, Type.Variable> SFCVariables,
                              Dictionary<string, Type.Variable> finalVariables)
        {
            this.FIOVariables = FIOVariables;
            this.SFCVariables = SFCVariables;
            this.finalVariables = finalVariables;
        }

        /// <summary>
        /// Only the Unity and Codesys entries of enabled are read, and both must exist or the
        /// indexer throws. The text holds overlap errors, then I/O mismatches, then rename notices;
        /// an empty string means nothing to report.
        /// </summary>
        internal string Merge(Dictionary<MainWindow.Field, bool> enabled,
                                     FIOReader.Reader reader, Dictionary<string, string> characterReplacement)
        {
            var result = "";
            if (enabled[MainWindow.Field.Unity])
                result += TestPortUnity();
            if (enabled[MainWindow.Field.Codesys])
                result += TestPortCodesys();

            // Inputs merge before outputs and both before memory, so an I/O definition claims a
            // key first and MergeMemory can only fill keys still free.
            result += MergeIO(Type.IOEnum.Input);
            result += MergeIO(Type.IOEnum.Output);
            MergeMemory();
            result += ChangeVarName(finalVariables.Values, characterReplacement);

            return result;
        }

        /// <summary>
        /// FIO variables of this IO kind are added first, so on a shared key the FIO object is kept
        /// and the SFC one skipped. Messages for FIO variables absent from SFC come before those
        /// for SFC variables absent from FIO.
        /// </summary>
        private string MergeIO(Type.IOEnum IO)
        {
            var result = "";
            var addInFIOResult = "";
            foreach (KeyValuePair<string, Type.Variable> kv in FIOVariables)
                if (kv.Value.IO == IO)
                {
                    if (!finalVariables.ContainsKey(kv.Key))
                        finalVariables.Add(kv.Key, kv.Value);
                    if (!SFCVariables.ContainsKey(kv.Key))
                    {
                        var s = new List<string>
                            {Language.CurrentLanguage.ToString(TextEnum.SFC), Language.CurrentLanguage.ToString(TextEnum.theVariable), kv.Key};
                        result += Language.CurrentLanguage.ToString(TextEnum.GenIncoherence_TypeFile_theTypeVar_NameVar, s) + "\n";
                    }
                }

            foreach (KeyValuePair<string, Type.Variable> kv in SFCVariables)
                if (kv.Value.IO == IO)
                {
                    if (!finalVariables.ContainsKey(kv.Key))
                    {
                        finalVariables.Add(kv.Key, kv.Value);
                        // An SFC-only I/O variable enters the final set as Memory; the object
                        // itself is changed, so the Output pass no longer matches it. It is still
                        // reported below as missing from FIO.
                        kv.Value.IO = Type.IOEnum.Memory;
                    }
                    if (!FIOVariables.ContainsKey(kv.Key))
                    {
                        var s = new List<string>
                            {Language.CurrentLanguage.ToString(TextEnum.FIO), Language.CurrentLanguage.ToString(TextEnum.theVariable), kv.Key};
                        addInFIOResult += Language.CurrentLanguage.ToString(TextEnum.GenIncoherence_TypeFile_theTypeVar_NameVar, s) + "\n";
                    }
                }
            return result + addInFIOResult;
        }

        /// <summary>
        /// Adds unclaimed SFC variables marked Memory or Initial; FIO variables of these kinds are
        /// not added here, and nothing is reported.
        /// </summary>
        private void MergeMemory()
        {
            foreach (KeyValuePair<string, Type.Variable> kv in SFCVariables)
                if (kv.Value.IO == Type.IOEnum.Memory || kv.Value.IO == Type.IOEnum.Initial)
                    if (!finalVariables.ContainsKey(kv.Key))
                        finalVariables.Add(kv.Key, kv.Value);
        }

        /// <summary>
        /// Rewrites each AlternativeName in collection order: substitution, truncation, then a
        /// numeric suffix on a clash. Earlier variables keep their names, so a clash is settled on
        /// the later one. Each variable whose Name ends up different from AlternativeName gives one
        /// notice line, clash or not.
        /// </summary>
        internal static string ChangeVarName(ICollection<Type.Variable> variables,
                                             Dictionary<string, string> characterReplacement)
        {
            var result = "";
            foreach (Type.Variable variable in variables)
            {
                // Replace substitutes every occurrence of the key; the Contains test only skips
                // pairs that would change nothing.
                foreach (KeyValuePair<string, string> kv in characterReplacement)
                    if (variable.AlternativeName.Contains(kv.Key))
                        variable.AlternativeName = variable.AlternativeName.Replace(kv.Key, kv.Value);
                if (variable.AlternativeName.Length > MAX_VAR_LENGHT)
                    variable.AlternativeName = variable.AlternativeName.Substring(0, MAX_VAR_LENGHT);
                // A variable whose name needed no change is never suffixed; a renamed variable
                // clashing with it takes the suffix instead.
                if (variable.Name != variable.AlternativeName)
                {
                    var boucle = false;
                    foreach (Type.Variable v in variables)
                        if (v.AlternativeName.Equals(variable.AlternativeName) && !v.Equals(variable))
                        {
                            boucle = true;
                            break;
                        }
                    if (boucle)
                    {
                        var i = 0;
                        var j = 0;
                        while (boucle)
                        {
                            i++;
                            // i is the candidate suffix and j the trailing characters cut so base
                            // plus suffix fits in 32; j only grows. Motor tries Motor1, Motor2 and
                            // so on; a 32-character name gets j 1 for suffixes 1 to 9 and j 2 from
                            // 10.
                            for (;
                                (variable.AlternativeName.Substring(0, variable.AlternativeName.Length - j) + i)
                                .Length > MAX_VAR_LENGHT;
                                j++)
                            {
                            }
                            // Candidates are checked against every current alternative name; the
                            // first free one ends the loop.
                            boucle = false;
                            foreach (Type.Variable v in variables)
                                if (v.AlternativeName.Equals(variable.AlternativeName.Substring(0,
                                                                 variable.AlternativeName.Length - j) + i))
                                {
                                    boucle = true;
                                    break;
                                }
                        }
                        variable.AlternativeName = variable.AlternativeName.Substring(0,
                                                       variable.AlternativeName.Length - j) + i;
                    }
                    var s = new List<string> {variable.Name, variable.AlternativeName};
                    result += Language.CurrentLanguage.ToString(TextEnum.GenReplaceCharacter_OldVarName_NewVarName, s) + "\n";
                }
            }
            return result;
        }

        /// <summary>
        /// Treats each range as a centre (offset plus half the count) and a half-width (half the
        /// count); ranges overlap when the centres are closer than the sum of half-widths. Bit
        /// inputs at 0, count 8 (centre 4, half 4) and bit outputs at 6, count 4 (centre 8, half
        /// 2): 4 &lt; 6, overlap. Ranges that only touch pass, and only the first overlap is
        /// returned.
        /// </summary>
        internal static string TestPortUnity()
        {
            if (Math.Abs(FIOReader.Reader.Offset["BitInputOffset"] + FIOReader.Reader.Count["BitInputCount"] / 2d -
                         FIOReader.Reader.Offset["BitOutputOffset"] - FIOReader.Reader.Count["BitOutputCount"] / 2d) <
                FIOReader.Reader.Count["BitInputCount"] / 2d + FIOReader.Reader.Count["BitOutputCount"] / 2d)
                return Language.CurrentLanguage.ToString(TextEnum.GenUnityErrOverlap_Type,
                                                         Language.CurrentLanguage.ToString(TextEnum.TypeBool)) + "\n";

            if (Math.Abs(FIOReader.Reader.Offset["NumericInputOffset"] + FIOReader.Reader.Count["NumericInputCount"] / 2d -
                         FIOReader.Reader.Offset["NumericOutputOffset"] - FIOReader.Reader.Count["NumericOutputCount"] / 2d) <
                FIOReader.Reader.Count["NumericInputCount"] / 2d + FIOReader.Reader.Count["NumericOutputCount"] / 2d)
                return Language.CurrentLanguage.ToString(TextEnum.GenUnityErrOverlap_Type,
                                                         Language.CurrentLanguage.ToString(TextEnum.TypeShort)) + "\n";
            return "";
        }
        /// <summary>
        /// Same centre test, but between bit and numeric ranges of one direction, the numeric
        /// offset scaled by 16 and its half-width count times 8. Bit inputs at 0, count 20 (centre
        /// 10, half 10) against numeric inputs at 1, count 1 (centre 24, half 8): 14 &lt; 18,
        /// overlap.
        /// </summary>
        internal static string TestPortCodesys()
        {
            if (Math.Abs(FIOReader.Reader.Offset["BitInputOffset"] + FIOReader.Reader.Count["BitInputCount"] / 2d -
                         (FIOReader.Reader.Offset["NumericInputOffset"] * 16 + FIOReader.Reader.Count["NumericInputCount"] * 8)) <
                FIOReader.Reader.Count["BitInputCount"] / 2d + FIOReader.Reader.Count["NumericInputCount"] * 8)
                return Language.CurrentLanguage.ToString(TextEnum.GenCodesysErrOverlap_IO,
                                                         Language.CurrentLanguage.ToString(TextEnum.Input)) + "\n";

            if (Math.Abs(FIOReader.Reader.Offset["BitOutputOffset"] + FIOReader.Reader.Count["BitOutputCount"] / 2d -
                         (FIOReader.Reader.Offset["NumericOutputOffset"] * 16 + FIOReader.Reader.Count["NumericOutputCount"] * 8)) <
                FIOReader.Reader.Count["BitOutputCount"] / 2d + FIOReader.Reader.Count["NumericOutputCount"] * 8)
                return Language.CurrentLanguage.ToString(TextEnum.GenCodesysErrOverlap_IO,
                                                         Language.CurrentLanguage.ToString(TextEnum.Output)) + "\n";
            return "";
        }
    }
}
