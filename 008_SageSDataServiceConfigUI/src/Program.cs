/*
 * Starts the configuration tool by enabling visual styles and the default text rendering, then
 * running the main form on the single shared service configuration.
 */
#region using

using System;
using System.Windows.Forms;


#endregion

namespace Sage.SData.Service.Config.UI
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
            Application.SetCompatibleTextRenderingDefault(false);          
            Application.Run(new MainForm(SDataServiceConfig.Instance));            
        }
       
    }
}
