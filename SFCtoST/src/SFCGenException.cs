/*
 * Builds localized exceptions for SFC generation errors: a file that does not exist (message
 * formatted with its path), an empty file (formatted with the localized SFC label), and a sequence
 * with no connection, reported against the named grafcet.
 */
using LanguageClass;

namespace SFCtoST
{
    public class SFCFileNotFoundException : SFCGenException
    {
        public SFCFileNotFoundException(string fichier) : base(Language.CurrentLanguage.ToString(TextEnum.ErrNonexistentFile_File, fichier))
        {
        }
    }

    public class SFCEmptyFileException : SFCGenException
    {
        public SFCEmptyFileException() : base(Language.CurrentLanguage.ToString(TextEnum.ErrEmptyFile_File, Language.CurrentLanguage.ToString(TextEnum.SFC)))
        {
        }
    }

    public class SFCUnlinkedSequenceException : SFCGenException
    {
        public SFCUnlinkedSequenceException(string grafcet, string sequence) : base(TextEnum.Grafcet, grafcet, Language.CurrentLanguage.ToString(TextEnum.GenSFCErrNoConnection_sequence, sequence))
        {
        }
    }
}
