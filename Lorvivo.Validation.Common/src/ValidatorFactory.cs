/*
 * Loads a validator plug-in assembly from a file and creates an instance of its first type that
 * implements an interface named IValidator, passing the optional cancellation token to its
 * constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Lorvivo.Validation.Common
{
    public static class ValidatorFactory
    {
        /// <summary>
        /// Hold the last requested file's name and full path for error messages; being static, they
        /// are shared by all calls.
        /// </summary>
        private static string _entryName;
        private static string _fileName;

        public static IValidator CreateValidator(FileInfo validatorFileInfo, CancellationToken? token = null)
        {
            _entryName = validatorFileInfo.Name;
            _fileName = validatorFileInfo.FullName;
            return CreateInstance(LoadAssembly(validatorFileInfo), token);
        }

        private static Assembly LoadAssembly(FileSystemInfo validatorFileInfo)
        {
            var validatorAssembly = Assembly.LoadFrom(validatorFileInfo.FullName);
            if (validatorAssembly == null)
            {
                throw new Exception($"Unable to load plugin {_entryName} from {_fileName}");
            }

            return validatorAssembly;
        }

        private static IValidator CreateInstance(Assembly assembly, CancellationToken? token)
        {
            // Matches the interface by simple name only, in any namespace; if no type has it, the
            // method returns null rather than throwing.
            var validatorType = assembly
                .GetTypes()
                .FirstOrDefault(t => t.GetInterfaces().Any(i => i.Name == "IValidator"));

            if (validatorType == null)
            {
                return null;
            }

            var plugin = assembly.CreateInstance(validatorType.FullName,
                false,
                BindingFlags.Default,
                null,
                new object[] { token },
                System.Globalization.CultureInfo.CurrentUICulture,
                null) as IValidator;
            // Reached when the created object cannot be cast to this program's IValidator, for
            // example a type implementing a different interface with the same name.
            if (plugin == null)
            {
                throw new Exception($"Unable create an instance of {validatorType.FullName} from {_entryName} in file {_fileName}");
            }

            return plugin;
        }
    }
}
