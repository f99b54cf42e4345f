using System;
using System.Windows.Forms;

namespace DirectConnect
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            DirectConnect form = new DirectConnect();
            // A second instance has closed its form in the constructor already.
            if (!form.close)
            {
                // Under Mono a hidden control has no handle, so InvokeRequired is false on other
                // threads and the control would be created there: create every handle on load.
                form.Load += (sender, e) =>
                {
                    foreach (Control control in form.Controls)
                    {
                        _ = control.Handle;
                    }
                };
                Application.Run(form);
            }
        }
    }
}
