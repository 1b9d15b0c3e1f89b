using LanguageClass;

namespace SFCtoST
{
    public class SFCFileNotFoundException : SFCGenException
    {
        public SFCFileNotFoundException(string fichier) : base(Language.CurrentLanguage.ToString(TextEnum.FileException1, fichier))
        {
        }
    }

    public class SFCEmptyFileException : SFCGenException
    {
        public SFCEmptyFileException() : base(Language.CurrentLanguage.ToString(TextEnum.FileException2, Language.CurrentLanguage.ToString(TextEnum.EmptyFile)))
        {
        }
    }

    public class SFCUnlinkedSequenceException : SFCGenException
    {
        /// <summary>
        /// The sequence number is shown inside the localized "sequence" text.
        /// </summary>
        public SFCUnlinkedSequenceException(string grafcet, string sequence) : base(TextEnum.Unlinked_sequence, grafcet, Language.CurrentLanguage.ToString(TextEnum.Sequence, sequence))
        {
        }
    }
}
