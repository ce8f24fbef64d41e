using System;
using System.Linq;
using System.Windows;

namespace QuanoNix
{
    public partial class App : Application
    {
        /// <summary>
        /// Service mode, which offers the DRALEVO admin logins: the program was started with the
        /// argument /service.
        /// </summary>
        public bool DralevoMode { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            DralevoMode = e.Args.Any(arg => string.Equals(arg, "/service", StringComparison.OrdinalIgnoreCase));
            base.OnStartup(e);
        }
    }
}
