using System;
using System.Windows.Forms;

namespace BMPEthernetSender
{
    /// <summary>
    /// BMP Ethernet GD500 호환 CRC16 Sender (파일 완료 신호 처리 버전) 프로그램 진입점
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// 프로그램의 주 진입점
        /// </summary>
        [STAThread]
        static void Main()
        {
            // 비주얼 스타일 설정
            Application.EnableVisualStyles();
            // Must run before the first window is created or it throws; false keeps GDI-based text
            // rendering for controls.
            Application.SetCompatibleTextRenderingDefault(false);

            // 메인 폼 실행
            Application.Run(new Form1());
        }
    }
}
