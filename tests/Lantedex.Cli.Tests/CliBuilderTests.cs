/*
 * Drives CliBuilder.Create with small marked classes and checks parsing, flag generation per
 * style, duplicate-flag rejection, required and default values, help and version output, and
 * saving and loading config files. The constructor redirects the console into a StringWriter so
 * the tests can read what was printed. Dispose puts the console back, clears CliBuilder's static
 * switches, reloads its generators and deletes every XML file a test may write. That state is
 * static and shared between tests, which is why parallel runs are turned off.
 */
using System;
using System.IO;
using System.Reflection;
using Lantedex.Cli;
using Xunit;

// CliBuilder keeps its state in static members.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lantedex.Cli.Tests
{
    public enum Shade
    {
        Light,
        Dark
    }

    /// <summary>
    /// Name must be given, Count falls back to 7, Files takes the values that follow its flag,
    /// Quiet has fixed flags, Shade is an enum, and Tag is a string that may be given with no
    /// value.
    /// </summary>
    public class Options
    {
        [CliAttribute(Required = true)]
        public string Name { get; set; }

        [CliAttribute(Default = 7)]
        public int Count { get; set; }

        [CliElement]
        public string[] Files { get; set; }

        [CliAttribute("-q", "--quiet")]
        public bool Quiet { get; set; }

        [CliAttribute]
        public Shade Shade { get; set; }

        [CliAttribute]
        public string Tag { get; set; }
    }

    /// <summary>
    /// Name and Number both start with N, so under Posix they have to receive different flags.
    /// Drive overrides the requested style with Dos.
    /// </summary>
    public class Styles
    {
        [CliAttribute]
        public string Name { get; set; }

        [CliAttribute]
        public string Number { get; set; }

        [CliAttribute(FlagTypes = FlagTypes.Dos)]
        public string Drive { get; set; }
    }

    /// <summary>
    /// Both marks claim -x, so Create has to reject this class.
    /// </summary>
    public class Twins
    {
        [CliAttribute("-x")]
        public string First { get; set; }

        [CliAttribute("-x")]
        public string Second { get; set; }
    }

    /// <summary>
    /// Only value types are used here, so whether a member was given has to be judged against its
    /// type's default.
    /// </summary>
    public class Needs
    {
        [CliAttribute(Required = true)]
        public int Count { get; set; }

        [CliElement(Required = true)]
        public bool Sure;
    }

    /// <summary>
    /// Built has no parameterless constructor, so Create has to be handed the constructor
    /// arguments.
    /// </summary>
    public class Built
    {
        public Built(string prefix)
        {
            Prefix = prefix;
        }

        public string Prefix;

        [CliAttribute]
        public string Name { get; set; }
    }

    public class CliBuilderTests : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose can restore the real console after the redirect.
        /// </summary>
        readonly TextWriter console = Console.Out;
        readonly StringWriter output = new StringWriter();

        public CliBuilderTests()
        {
            Console.SetOut(output);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            CliBuilder.Help = false;
            CliBuilder.Version = false;
            CliBuilder.CliVersion = false;
            CliBuilder.SaveConfig = null;
            CliBuilder.LoadConfigs = null;
            // Undoes any generator a test replaced in CliBuilder.Generators.
            CliBuilder.LoadDefaultGenerators();
            // XmlFilename is the default file that --saveconfig also writes and that is read when
            // no --loadconfigs is given.
            foreach (var file in new[] { CliBuilder.XmlFilename, "saved.xml", "broken.xml", "good.xml" })
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Fixes the title and description, since these tests only check parsing.
        /// </summary>
        static T Create<T>(FlagTypes flags, params string[] args) where T : class
        {
            return CliBuilder.Create<T>("Title", "Description", flags, args);
        }

        [Fact]
        public void ParseFillsMembersOfEachType()
        {
            // --files collects both following values, and --tag with nothing after it sets Tag to
            // the empty string.
            var options = Create<Options>(FlagTypes.LongAndShort, "--name", "Ada", "--count", "3", "--files", "a.txt", "b.txt", "-q", "--shade", "Dark", "--tag");

            Assert.Equal("Ada", options.Name);
            Assert.Equal(3, options.Count);
            Assert.Equal(new[] { "a.txt", "b.txt" }, options.Files);
            Assert.True(options.Quiet);
            Assert.Equal(Shade.Dark, options.Shade);
            Assert.Equal("", options.Tag);
        }

        [Fact]
        public void FlagsAreGeneratedPerStyleTakingTheFirstFreeCandidate()
        {
            // Posix gives Name the flag -n. Number's first candidate is also -n, which is taken,
            // so it gets -N. Drive gets /D in Dos style.
            var styles = Create<Styles>(FlagTypes.Posix, "-n", "a", "-N", "b", "/D", "c");
            Assert.Equal(new[] { "a", "b", "c" }, new[] { styles.Name, styles.Number, styles.Drive });

            // In these styles the flag ends with "=", and its value can come as the next argument.
            styles = Create<Styles>(FlagTypes.Java | FlagTypes.Microsoft, "-Name=", "a", "Number=", "b");
            Assert.Equal(new[] { "a", "b" }, new[] { styles.Name, styles.Number });

            // The value can also be joined to the flag in one argument.
            styles = Create<Styles>(FlagTypes.Java | FlagTypes.Microsoft, "-Name=a", "Number=b");
            Assert.Equal(new[] { "a", "b" }, new[] { styles.Name, styles.Number });

            // A replaced generator changes every Posix flag, so Name now answers to +Name.
            CliBuilder.Generators[FlagTypes.Posix] = name => new[] { "+" + name };
            Assert.Equal("a", Create<Styles>(FlagTypes.Posix, "+Name", "a").Name);

            CliBuilder.LoadDefaultGenerators();
            Assert.Equal("a", Create<Styles>(FlagTypes.Posix, "-n", "a").Name);
        }

        [Fact]
        public void IdenticalFlagsOnTwoMarksThrow()
        {
            // The two colliding -x marks are rejected even though the arguments themselves are
            // well formed.
            var x = Assert.Throws<ArgumentException>(() => Create<Twins>(FlagTypes.LongAndShort, "-x", "a"));
            Assert.Contains("cannot have identical flags", x.Message);
        }

        [Fact]
        public void RequiredMustBeGivenAndDefaultFillsTheRest()
        {
            var x = Assert.Throws<ArgumentException>(() => Create<Options>(FlagTypes.LongAndShort, "--count", "2"));
            // Name is missing here, even though Count was given.
            Assert.Equal("missing required flag", x.Message);

            // Value-type members still holding their type's default count as missing.
            Assert.Throws<ArgumentException>(() => Create<Needs>(FlagTypes.LongAndShort, "--count", "2"));
            // Each call leaves a different member at its zero or false value: the first call
            // leaves Sure, this one leaves Count.
            Assert.Throws<ArgumentException>(() => Create<Needs>(FlagTypes.LongAndShort, "--sure"));

            // A bare number flag has no value, so the default applies.
            Assert.Equal(7, Create<Options>(FlagTypes.LongAndShort, "--name", "Ada", "--count").Count);
        }

        [Fact]
        public void HelpPrintsTheUsageThroughUsage()
        {
            // The expected texts are the column headers, the three argument groups, the joined
            // short and long flags of Name, and the type shown for Files.
            Create<Options>(FlagTypes.LongAndShort, "--name", "Ada", "--help");

            foreach (var text in new[] { "Title", "Description", "TYPE", "FLAGS", "DESCRIPTION", "Required Arguments", "Optional Arguments", "Built-In Arguments", "-n|--name", "String[]" })
            {
                Assert.Contains(text, output.ToString());
            }

            var usage = CliBuilder.Usage;
            try
            {
                // Usage is a static delegate, so it is restored in the finally block, or later
                // tests would print the custom text.
                CliBuilder.Usage = (title, description, virtues) => "custom " + title;
                Create<Options>(FlagTypes.LongAndShort, "--name", "Ada", "--help");
                Assert.Contains("custom Title", output.ToString());
            }
            finally
            {
                CliBuilder.Usage = usage;
            }
        }

        [Fact]
        public void VersionsPrintTheProgramAndCliAssemblyVersions()
        {
            // --cliversion prints only the library's assembly version and nothing else.
            Create<Options>(FlagTypes.LongAndShort, "--name", "Ada", "--cliversion");
            Assert.Equal(typeof(CliBuilder).Assembly.GetName().Version + Environment.NewLine, output.ToString());

            // The switch is static and stays set, so it is cleared before --version is tested.
            CliBuilder.CliVersion = false;
            // Clearing the output lets the next assert see only the program version.
            output.GetStringBuilder().Clear();
            Create<Options>(FlagTypes.LongAndShort, "--name", "Ada", "--version");
            Assert.Equal(Assembly.GetEntryAssembly().GetName().Version + Environment.NewLine, output.ToString());
        }

        [Fact]
        public void SaveConfigWritesTheFileAndTheDefaultFile()
        {
            // Naming a file writes it and also writes the default file.
            Create<Options>(FlagTypes.LongAndShort, "--name", "Ada", "--saveconfig", "saved.xml");
            Assert.Contains("Name=\"Ada\"", File.ReadAllText("saved.xml"));
            Assert.Contains("Name=\"Ada\"", File.ReadAllText(CliBuilder.XmlFilename));

            File.Delete("saved.xml");
            File.Delete(CliBuilder.XmlFilename);
            // With no file named, only the default file is written.
            Create<Options>(FlagTypes.LongAndShort, "--name", "Ada", "--saveconfig");
            Assert.False(File.Exists("saved.xml"));
            Assert.True(File.Exists(CliBuilder.XmlFilename));
        }

        [Fact]
        public void LoadConfigsSkipsABrokenFileAndTakesTheCommandLineOnTop()
        {
            // broken.xml is not XML. Loading it prints a message that mentions XML, and loading
            // then goes on with good.xml.
            File.WriteAllText("broken.xml", "broken");
            File.WriteAllText("good.xml", "<Options Name=\"Bob\" Tag=\"t\" />");

            var options = Create<Options>(FlagTypes.LongAndShort, "--loadconfigs", "broken.xml", "good.xml", "--count", "5");
            // Name and Tag come from good.xml, and --count from the command line is applied on top
            // of them.
            Assert.Equal(new object[] { "Bob", "t", 5 }, new object[] { options.Name, options.Tag, options.Count });
            Assert.Contains("XML", output.ToString());

            // With LoadConfigs cleared, the default file is read instead. It supplies the required
            // Name even though --name is not given.
            CliBuilder.LoadConfigs = null;
            File.Move("good.xml", CliBuilder.XmlFilename);
            Assert.Equal("Bob", Create<Options>(FlagTypes.LongAndShort, "--tag", "u").Name);
        }

        [Fact]
        public void ParamsArePassedToTheConstructor()
        {
            // The object array is passed to Built's constructor, and the flags are then parsed
            // into the new instance.
            var built = CliBuilder.Create<Built>(new object[] { "p" }, "Title", "Description", FlagTypes.LongAndShort, "--name", "Ada");

            Assert.Equal(new[] { "p", "Ada" }, new[] { built.Prefix, built.Name });
        }
    }
}
