using System;

namespace VALMEBEX.Player.AudioExtractor.Youtube.Special
{
    public static class HexOperations
    {
        public static void fromUTF8toString(string input, ref string output)
        {
            output = Uri.UnescapeDataString(input.Replace('+', ' '));
        }
    }
}
