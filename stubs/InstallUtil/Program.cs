// Stand-in for the .NET Framework's InstallUtil host (Mono's installutil does not hand /KEY=VALUE
// to Context.Parameters): runs the [RunInstaller(true)] installers of an assembly.
//   InstallUtil.exe [/u] [/KEY=VALUE ...] <assembly>
// Install keeps the saved state in <assembly>.InstallState beside it; /u reads it back.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

static class Program
{
    static int Main(String[] args)
    {
        String assemblyPath = Path.GetFullPath(args[args.Length - 1]);
        String statePath = assemblyPath + ".InstallState";
        bool uninstall = false;
        InstallContext context = new InstallContext();
        foreach (String arg in args)
        {
            int equals = arg.IndexOf('=');
            if (arg.Equals("/u", StringComparison.OrdinalIgnoreCase))
            {
                uninstall = true;
            }
            else if (arg.StartsWith("/") && equals > 0)
            {
                context.Parameters[arg.Substring(1, equals - 1)] = arg.Substring(equals + 1);
            }
        }
        // The Windows host gives the assembly's full path, with a backslash before its file name.
        context.Parameters["AssemblyPath"] = Path.GetDirectoryName(assemblyPath) + @"\" + Path.GetFileName(assemblyPath);

        BinaryFormatter formatter = new BinaryFormatter();
        IDictionary state = new Hashtable();
        if (uninstall)
        {
            using (FileStream stream = File.OpenRead(statePath))
            {
                state = (IDictionary)formatter.Deserialize(stream);
            }
        }
        try
        {
            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetTypes())
            {
                RunInstallerAttribute runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (runInstaller != null && runInstaller.RunInstaller && typeof(System.Configuration.Install.Installer).IsAssignableFrom(type))
                {
                    System.Configuration.Install.Installer installer = (System.Configuration.Install.Installer)Activator.CreateInstance(type);
                    installer.Context = context;
                    if (uninstall)
                    {
                        installer.Uninstall(state);
                    }
                    else
                    {
                        // Unlike InstallUtil's transacted run, Install is not followed by Commit,
                        // and a failure triggers no Rollback: earlier installers' changes stay and
                        // no state file is written.
                        installer.Install(state);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine((uninstall ? "Uninstall" : "Install") + " failed: " + ex.Message);
            return 1;
        }
        if (uninstall)
        {
            File.Delete(statePath);
        }
        else
        {
            using (FileStream stream = File.Create(statePath))
            {
                formatter.Serialize(stream, state);
            }
        }
        Console.WriteLine((uninstall ? "Uninstall" : "Install") + " completed.");
        return 0;
    }
}
