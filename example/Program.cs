// Plays the host's part, as installutil or an MSI custom action does, and no more:
//   Setup.exe [/u] [/name=value ...] ASSEMBLY
// Each [RunInstaller(true)] Installer in ASSEMBLY gets an InstallContext holding the /name=value
// parameters; then Install and Commit run with one state dictionary, Rollback when Install
// throws, or Uninstall alone with /u.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

static class Setup
{
    static int Main(string[] args)
    {
        bool uninstall = false;
        var context = new InstallContext();
        foreach (string arg in args)
        {
            int eq = arg.IndexOf('=');
            if (arg == "/u")
                uninstall = true;
            else if (arg.StartsWith("/") && eq > 0)
                context.Parameters[arg.Substring(1, eq - 1)] = arg.Substring(eq + 1);
        }

        foreach (Type type in Assembly.LoadFrom(args[args.Length - 1]).GetTypes())
        {
            var attribute = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
            if (!typeof(Installer).IsAssignableFrom(type) || attribute == null || !attribute.RunInstaller)
                continue;

            var installer = (Installer)Activator.CreateInstance(type);
            installer.Context = context;
            IDictionary state = new Hashtable();
            if (uninstall)
            {
                installer.Uninstall(state);
                continue;
            }
            try
            {
                installer.Install(state);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                installer.Rollback(state);
                return 1;
            }
            installer.Commit(state);
        }
        return 0;
    }
}
