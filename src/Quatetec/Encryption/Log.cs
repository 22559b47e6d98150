/*
 * Collects text passed to Add into one static string, appending each piece without separators.
 */
namespace Quatetec.Encryption
{
    class Log
    {
        static string _text;

        public static void Add(string text)
        {
            _text += text;
        }

        public static void Write()
        {
        }
    }
}
