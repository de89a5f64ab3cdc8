/*
 * Shows the login dialog modally and opens the main window with the validated key, id and name
 * only when it closes with OK; otherwise the process ends without a main window.
 */
using System;
using System.Windows.Forms;

namespace NotificationApp
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            LoginForm loginForm = new LoginForm();
            if (loginForm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Application.Run(new Form1(loginForm.EstablishmentKey, loginForm.EstablishmentId, loginForm.EstablishmentName));
            }
            else
            {
                Application.Exit();
            }
        }
    }
}
