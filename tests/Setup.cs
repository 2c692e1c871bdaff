using System.Runtime.CompilerServices;
using System.Text;

namespace WeekDesk.Tests
{
    static class Setup
    {
        // Program.Main registers the code pages that the RTF, .doc and GBK readers need; the tests
        // do not run Main, so they register them once the same way.
        [ModuleInitializer]
        internal static void CodePages()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
