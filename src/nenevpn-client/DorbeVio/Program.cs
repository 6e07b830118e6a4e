/*
 * Registers the code-page encodings that rasdial output decoding needs, then runs the main form.
 */
using System.Text;

namespace DorbeVio;

static class Program
{
    [STAThread]
    static void Main()
    {
        // 한글 인코딩 프로바이더 등록
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    
        ApplicationConfiguration.Initialize();
        Application.Run(new Form1());
    }    
}
