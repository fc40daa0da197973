using System.Drawing;
using System.Windows.Forms;

namespace WinDiag {
   /// <summary>
   /// The small "please wait" box that TailForm shows while it starts up.
   /// </summary>
   public class Wait : Form {
      public Wait(){
         this.Text = "Diagnostics";
         this.FormBorderStyle = FormBorderStyle.FixedDialog;
         this.ControlBox = false;
         this.StartPosition = FormStartPosition.CenterScreen;
         this.ClientSize = new Size(240, 60);
         Label message = new Label();
         message.Text = "Please wait...";
         message.Dock = DockStyle.Fill;
         message.TextAlign = ContentAlignment.MiddleCenter;
         this.Controls.Add(message);
      }
   }
}
