/*
 * Parses the command line into an Options object with CliBuilder and prints each member back,
 * returning 0. A missing required flag makes CliBuilder throw an ArgumentException, which is
 * caught here so its message is printed and the exit code is 1.
 */
namespace Example
{
    using Lantedex.Cli;
    using System;

    public enum Mode
    {
        Fast,
        Safe
    }

    /// <summary>
    /// The example's options; --saveconfig and --loadconfigs use Example.xml in the current folder.
    /// </summary>
    public class Options
    {
        [CliAttribute(Required = true, Description = "who to greet")]
        public string Name { get; set; }

        [CliAttribute(Default = 1, Description = "how many times")]
        public int Count { get; set; }

        [CliElement(Description = "files to list")]
        public string[] Files { get; set; }

        /// <summary>
        /// Giving both strings fixes the flags to -v and --verbose instead of generating them from
        /// the member name.
        /// </summary>
        [CliAttribute("-v", "--verbose", Description = "say more")]
        public bool Verbose { get; set; }

        [CliAttribute(Description = "Fast or Safe")]
        public Mode Mode { get; set; }
    }

    public class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                // LongAndShort asks CliBuilder to generate both a long and a short flag for each
                // member that has no fixed flags.
                var options = CliBuilder.Create<Options>("Example", "Shows the options it was given.", FlagTypes.LongAndShort, args);

                Console.WriteLine("Name: " + options.Name);
                Console.WriteLine("Count: " + options.Count);
                // Files stays null when no files are given, so an empty array is joined instead
                // and nothing is printed after the label.
                Console.WriteLine("Files: " + string.Join(", ", options.Files ?? new string[0]));
                Console.WriteLine("Verbose: " + options.Verbose);
                Console.WriteLine("Mode: " + options.Mode);
                return 0;
            }
            catch (ArgumentException x)
            {
                Console.WriteLine(x.Message);
                return 1;
            }
        }
    }
}
