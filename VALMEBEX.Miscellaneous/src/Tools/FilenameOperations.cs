/*
 * Replaces every character the platform forbids in file names, plus '*', with '_'; for example
 * "a*b" becomes "a_b".
 */
using System.IO;
using System.Linq;


namespace VALMEBEX.Miscellaneous.Tools
{
    public static class FilenameOperations
    {
        public static string ValidateFileName(string fileName)
        {
            return new System.Collections.Generic.List<char>(Path.GetInvalidFileNameChars()) {'*'}
                .Aggregate(fileName, (current, invalidFileChar) => current.Replace(invalidFileChar, '_'));
        }
    }

}
