/*
 * Chooses the rules package for a collection and returns an installed copy of it as a Package. It
 * tries the override source when one is given, or else the remote repository, and installs the
 * newest acceptable version from there into the local repository. On any failure it writes a
 * diagnostic and falls back to the newest version already installed locally.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Lorvivo.Validation.Common.Events;
using NuGet;

namespace Lorvivo.Validation.Common
{
    /// <summary>
    /// Finds the rules package of a collection in the rules repository, or in the package folder
    /// that overrides it, and installs it into the local repository. When the source cannot be
    /// used, the newest copy already installed is taken.
    /// </summary>
    public class PackageManager : IDisposable
    {
        private readonly string _localRepoPath;
        private readonly string _overridePackageSource;

        public string RemoteRepoPath { get; }
        /// <summary>
        /// True after a fallback to the local copy, and also after a successful install from the
        /// override source; false only when the remote repository supplied the package.
        /// </summary>
        public bool RulesRepositoryNotAccessed { get; private set; }

        public PackageManager(string localRepoPath, string remoteRepoPath, string overridePackageSource)
        {
            _localRepoPath = localRepoPath;
            RemoteRepoPath = remoteRepoPath;
            _overridePackageSource = overridePackageSource;
        }

        public Package PackageForCollection(string collectionId, IValidationListener diagnostics, bool allowPrereleaseVersions)
        {
            // A blank or whitespace-only override counts as none.
            var source = string.IsNullOrWhiteSpace(_overridePackageSource) ? RemoteRepoPath : _overridePackageSource;
            var pathResolver = new DefaultPackagePathResolver(_localRepoPath);
            try
            {
                // A folder feed may be given relative to the working folder.
                var sourceRepository = PackageRepositoryFactory.Default.CreateRepository(
                    Uri.IsWellFormedUriString(source, UriKind.Absolute) ? source : System.IO.Path.GetFullPath(source));
                // A missing package is thrown as an exception so that it takes the same local
                // fallback as an unreachable source.
                var package = Newest(sourceRepository, collectionId, allowPrereleaseVersions);
                if (package == null)
                {
                    throw new InvalidOperationException($"{source} has no package {collectionId}");
                }

                // The second argument tells the install to ignore dependencies, so only this
                // package is installed.
                new NuGet.PackageManager(sourceRepository, _localRepoPath).InstallPackage(package, true, allowPrereleaseVersions);
                RulesRepositoryNotAccessed = source != RemoteRepoPath;
                return new Package(package.GetFullName(), pathResolver.GetInstallPath(package));
            }
            catch (Exception exception)
            {
                // Any failure, including a failed install, is caught here; the diagnostic is
                // written only when a listener was given.
                RulesRepositoryNotAccessed = true;
                diagnostics?.WriteEvent(this, new RuleDiagnosticEvent
                {
                    Id = "RulesRepositoryNotAccessed",
                    Action = new XElement("Error", $"Unable to get {collectionId} from {source}: {exception.Message}")
                });
            }

            // The local copy may be older than the one the source holds.
            var installed = Newest(new LocalPackageRepository(_localRepoPath), collectionId, allowPrereleaseVersions);
            if (installed == null)
            {
                throw new Exception($"No rules package for the collection {collectionId} is in the rules repository or in {_localRepoPath}");
            }
            return new Package(installed.GetFullName(), pathResolver.GetInstallPath(installed));
        }

        private static IPackage Newest(IPackageRepository repository, string collectionId, bool allowPrereleaseVersions)
        {
            // Puts the highest version first; prerelease versions are left out unless they are
            // allowed.
            return repository.FindPackagesById(collectionId)
                .Where(p => allowPrereleaseVersions || p.IsReleaseVersion())
                .OrderByDescending(p => p.Version)
                .FirstOrDefault();
        }

        /// <summary>
        /// Nothing is held once PackageForCollection has returned.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
