using System;
using System.Windows.Forms;

namespace DonMay
{
    internal static class Program
    {
        // Cửa sổ chính chỉ mở khi mã kích hoạt đã được xác nhận.
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            if (License.EnsureActivated()) Application.Run(new MainForm());
        }
    }
}
