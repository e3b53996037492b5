using System;
using System.Linq;
using System.ServiceProcess;
using System.Reflection;

namespace LorroTix.CSE.Service
{
    static class Program
    {
        /// <summary>
        /// Without the "/service" argument the process exits without doing anything.
        /// </summary>
        private static void Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += AppDomain_ResolveAssembly;

            // Is this a service instance, instructed to run as a service?
            if (!args.Contains("/service"))
                return;

            ServiceBase.Run(new ServiceBase[]
            {
                new DalriLix()
            });
        }

        /// <summary>
        /// Resolves dependencies from embedded resources named
        /// "LorroTix.CSE.Dependencies.&lt;assembly name&gt;.dll"; returns null when no such resource
        /// exists.
        /// </summary>
        public static Assembly AppDomain_ResolveAssembly(object sender, ResolveEventArgs e)
        {
            // We need the namespace and the file to be the same
            string resource = "LorroTix.CSE.Dependencies." + new AssemblyName(e.Name).Name + ".dll";
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null) return null;

                var assemblyData = new Byte[stream.Length];

                // The assembly is loaded only when a single read returns the whole resource; a
                // short read returns null.
                if (stream.Read(assemblyData, 0, assemblyData.Length) == stream.Length)
                    return Assembly.Load(assemblyData);

                return null;
            }
        }
    }
}
