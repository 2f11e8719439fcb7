/*
 * Holds the command-line options, parsed by the CommandLine library through the Option attributes:
 * package folder, rules repository URI, data file path and a time limit in seconds.
 */
using CommandLine;

namespace Lorvivo.Validation.Kit
{
    class Settings
    {
        [Option('p', HelpText = "The path to the package folder")]
        public string PackagePath { get; set; }

        [Option('r', HelpText = "The URI of the rules repository")]
        public string RemoteRepoUri { get; set; }

        [Option('f', HelpText = "The path to the data file")]
        public string DataFile { get; set; }

        [Option('l', HelpText = "Timelimit in seconds")]
        public int TimeLimit { get; set; }
    }
}
