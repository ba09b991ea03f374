/*
 * Turns command-line arguments into an instance of a caller's type by reflecting over public
 * members that carry an ICliVirtue attribute, plus the built-in flags declared on CliBuilder
 * itself. Create resets the static state, then Load builds one virtue per member, gives each a
 * unique set of flags, slices its values out of the arguments and applies the built-ins.
 * Instantiate then builds the target from an XML config file or a constructor, and Assign writes
 * the parsed values onto it. All of this goes through static fields, so each stage depends on what
 * the previous one left there.
 */
namespace Lantedex.Cli
{
    using Lantedex.Utils;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Serialization;

    public class CliBuilder
    {
        public const int MIN_WIDTH = 15;
        public const string SLASH = "/";
        public const string DASH = "-";
        public const string DASHX2 = "--";
        public const string SPACE = " ";
        public const string EQUALS = "=";
        /// <summary>
        /// Indent placed before every row of the usage text.
        /// </summary>
        public const string TAB = "    ";
        /// <summary>
        /// Separator used to join a virtue's flags into one usage column, such as "-v|--verbose".
        /// </summary>
        public const string PIPE = "|";

        /// <summary>
        /// Every flag claimed so far; only the keys matter. It keeps generated and explicit flags
        /// unique, and it tells FindValues where one flag's values end.
        /// </summary>
        static Dictionary<string, int> _Flags = null;
        /// <summary>
        /// All virtues of the current Create, built-in and target ones, in the order GetCliVirtues
        /// produced.
        /// </summary>
        static ICliVirtue[] _Virtues = null;

        /// <summary>
        /// Installs the default generators and usage text once per process, so callers can replace
        /// Generators entries or Usage before calling Create.
        /// </summary>
        static CliBuilder()
        {
            CliBuilder.LoadDefaultGenerators();

            CliBuilder.Usage = DefaultUsage;
        }

        static string _title;
        public static string Title { get => _title; set => _title = value; }

        static string _description;
        public static string Description { get => _description; set => _description = value; }

        static FlagTypes _flags;
        public static FlagTypes Flags { get => _flags; internal set => _flags = value; }

        static string[] _args;
        public static string[] Args { get => _args; internal set => _args = value; }


        /// <summary>
        /// Maps a single flag style to a function that yields candidate flags for a name in order
        /// of preference; GenerateFlags keeps the first candidate not yet claimed.
        /// </summary>
        static Dictionary<FlagTypes, Func<string, IEnumerable<string>>> _Generators;
        public static Dictionary<FlagTypes, Func<string, IEnumerable<string>>> Generators { get => _Generators; internal set => _Generators = value; }


        static Func<string, string, ICliVirtue[], string> _Usage;
        public static Func<string, string, ICliVirtue[], string> Usage { get => _Usage; set => _Usage = value; }

        /// <summary>
        /// The built-in properties are static, which lets EvalVirtues set them with a null target.
        /// </summary>
        internal static bool _Help = false;
        [CliAttribute(Description = "show this help message and exit")]
        public static bool Help { get => _Help; set => _Help = value; }

        internal static bool _Version = false;
        [CliAttribute(Description = "return the version of the program")]
        public static bool Version { get => _Version; set => _Version = value; }

        internal static bool _CliVersion = false;
        [CliAttribute(Description = "return the version of the Cli assembly")]
        public static bool CliVersion { get => _CliVersion; set => _CliVersion = value; }

        /// <summary>
        /// Null means no save. An empty string, from the flag given without a value, saves only to
        /// XmlFilename. A path saves to that path and also to XmlFilename.
        /// </summary>
        internal static string _SaveConfig = null;
        [CliAttribute(Description = "save the parameters as an xml file")]
        public static string SaveConfig { get => _SaveConfig; set => _SaveConfig = value; }


        internal static string[] _LoadConfigs = null;
        [CliElement(Description = "list of cli config files to load")]
        public static string[] LoadConfigs { get => _LoadConfigs; set => _LoadConfigs = value; }



        /// <summary>
        /// File name of the running process's main module without its directory, so the derived
        /// names below resolve against the current directory; for example "tool.exe" gives
        /// "tool.xml".
        /// </summary>
        public static string Filename { get { return Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName); } }
        public static string XmlFilename { get { return Path.ChangeExtension(Filename, ".xml"); } }
        public static string IniFilename { get { return Path.ChangeExtension(Filename, ".ini"); } }
        public static string CliFilename { get { return Path.ChangeExtension(Filename, ".cli"); } }
        public static Type Type { get { return typeof(CliBuilder); } }



        /// <summary>
        /// Same as the overload below, with no constructor arguments.
        /// </summary>
        public static TTarget Create<TTarget>(string title = null, string description = null, FlagTypes flags = FlagTypes.LongAndShort, params string[] args) where TTarget : class
        {
            return Create<TTarget>(null, title, description, flags, args);
        }

        public static TTarget Create<TTarget>(object[] @params, string title = null, string description = null, FlagTypes flags = FlagTypes.LongAndShort, params string[] args) where TTarget : class
        {
            // The flag registry and the built-in flags are static and reset on each Create, so
            // flags and values from a previous call never carry over into this one.
            _Flags = new Dictionary<string, int>();
            Help = Version = CliVersion = false;
            SaveConfig = null;
            LoadConfigs = null;

            // A zero flags value is treated as LongAndShort, so the virtues inheriting it still
            // get flags.
            Title = title ?? "Program Title";
            Description = description ?? "Program Description";
            Flags = flags == 0 ? FlagTypes.LongAndShort : flags;

            // GetCommandLineArgs also includes the program path as its first token, but FindValues
            // skips everything before a matching flag.
            Args = args.IsNullOrEmpty() ? Environment.GetCommandLineArgs() : args;

            // Load must come first: it fills LoadConfigs, which Instantiate reads.
            Load<TTarget>();

            var cli = Instantiate<TTarget>(@params);

            cli = Assign(cli);

            return cli;
        }

        /// <summary>
        /// Builds and matches every virtue, then applies only the built-in ones, since no target
        /// exists yet.
        /// </summary>
        static void Load<TTarget>() where TTarget : class
        {
            var members = GetCliMembers(typeof(TTarget)).Plus(GetCliMembers(Type));

            var virtues = GetCliVirtues(members);

            _Virtues = LoadValues(virtues);

            var builtinVirtues = _Virtues.Where(cli => cli.BuiltIn).ToArray();

            EvalVirtues(null, builtinVirtues);

            // Help and the versions are printed here but parsing still continues afterwards.
            if (Help) PrintExtensions.Print(Usage(Title, Description, _Virtues));
            // Reports the entry assembly's version, not the version of the assembly holding
            // CliBuilder.
            if (Version) PrintExtensions.Print(Assembly.GetEntryAssembly().GetName().Version);
            if (CliVersion) PrintExtensions.Print(Type.Assembly.GetName().Version);
        }

        /// <summary>
        /// A loaded config file wins; constructor arguments are used only when no file produced an
        /// object.
        /// </summary>
        static TTarget Instantiate<TTarget>(object[] @params) where TTarget : class
        {
            TTarget target = LoadConfigFiles<TTarget>(LoadConfigs);

            if (target == null)
                if (!@params.IsNullOrEmpty()) target = Activator.CreateInstance(typeof(TTarget), @params) as TTarget;
                else target = Activator.CreateInstance(typeof(TTarget)) as TTarget;

            return target;
        }

        /// <summary>
        /// Command-line values are applied after construction, so they override whatever the config
        /// file or constructor set. Saving comes last, so the file holds the final values.
        /// </summary>
        static TTarget Assign<TTarget>(TTarget target)
        {
            var virtues = _Virtues.Where(cli => !cli.BuiltIn).ToArray();

            EvalVirtues(target, virtues);

            if (!SaveConfig.IsNullOrEmpty()) SaveConfigFile(target, SaveConfig);

            if (SaveConfig != null) SaveConfigFile(target, XmlFilename);

            return target;
        }

        /// <summary>
        /// GetMembers without binding flags returns public members only, both instance and static.
        /// </summary>
        static MemberInfo[] GetCliMembers(Type type)
        {
            var members = type.GetMembers()
                            .Where(
                                mi => mi.GetCustomAttributes(true).Any(
                                    cli => cli.GetType().IsType(typeof(ICliVirtue))
                                )
                            ).ToArray();

            return members;
        }

        /// <summary>
        /// The stable sort puts virtues with explicit flags first, so their flags are registered
        /// before any are generated. Otherwise a generated flag could take an explicit one's name,
        /// and the explicit one would throw.
        /// </summary>
        static ICliVirtue[] GetCliVirtues(MemberInfo[] members)
        {
            var virtues = members.Select(mi => FinalizeVirtue(mi))
                            .OrderByDescending(cli => !cli.Flags.IsNullOrEmpty())
                            .Select(cli => GenerateFlags(cli))
                            .ToArray();

            return virtues;
        }

        /// <summary>
        /// Only the first matching attribute on a member is used. An unset Name falls back to the
        /// member name, and an Undef style inherits the style passed to Create.
        /// </summary>
        static ICliVirtue FinalizeVirtue(MemberInfo mi)
        {
            var virtue = mi.GetCustomAttributes(true)
                            .First(att => att.GetType().IsType(typeof(ICliVirtue))) as ICliVirtue;

            virtue.MemberInfo = mi;

            if (virtue.Name == null) virtue.Name = mi.Name;
            if (virtue.FlagTypes == FlagTypes.Undef) virtue.FlagTypes = Flags;

            return virtue;
        }

        /// <summary>
        /// Each style in the virtue's combination contributes at most one flag: the first unclaimed
        /// candidate. With the Posix style, "Verbose" gets -v, and a later "Version" finds -v taken
        /// and gets -V. A style with no entry in Generators adds nothing.
        /// </summary>
        static ICliVirtue GenerateFlags(ICliVirtue virtue)
        {
            if (virtue.Flags.IsNullOrEmpty())
            {
                var flags = new List<string>();
                foreach (FlagTypes ft in virtue.FlagTypes.GetFlags())
                {
                    if (CliBuilder.Generators.ContainsKey(ft))
                    {
                        foreach (var name in Generators[ft](virtue.Name))
                        {
                            if (!_Flags.ContainsKey(name))
                            {
                                _Flags[name] = 1;
                                flags.Add(name);
                                break;
                            }
                        }
                    }
                }

                virtue.Flags = flags.ToArray();
            }
            else
            {
                foreach (var fl in virtue.Flags)
                {
                    // Explicit flags are never renamed, so a clash throws instead.
                    if (_Flags.ContainsKey(fl)) throw new ArgumentException(string.Format("cannot have identical flags: {0}", fl));
                    else _Flags[fl] = 1;
                }
            }
            return virtue;
        }

        static ICliVirtue[] LoadValues(ICliVirtue[] virtues)
        {
            var args = SplitAttachedValues(Args);

            // Values stays null for a virtue none of whose flags appear, which lets EvalVirtue
            // fall back to Default.
            return virtues.Select(cli => { cli.Values = FindValues(cli, args); return cli; }).ToArray();
        }

        /// <summary>
        /// A token such as -Name=Ada or Name=Ada is split into the known flag ending in the equals
        /// sign and its value; every other token is kept as it is.
        /// </summary>
        static string[] SplitAttachedValues(string[] args)
        {
            // Only flags ending in "=" qualify, and only the first one found in key order splits a
            // token. A token equal to the flag itself is left whole, so "-Name=" followed by "Ada"
            // also works.
            return args.SelectMany(arg => _Flags.Keys.Where(flg => flg.EndsWith(EQUALS) && arg.StartsWith(flg) && arg != flg).Take(1)
                                            .SelectMany(flg => new[] { flg, arg.Substring(flg.Length) }).DefaultIfEmpty(arg))
                        .ToArray();
        }

        /// <summary>
        /// Tries the virtue's flags in order. Each slice runs from the first occurrence of the flag
        /// up to the next token that is some other known flag, with the flag itself as its first
        /// element.
        /// </summary>
        static object[] FindValues(ICliVirtue virtue, string[] args)
        {
            for (int i = 0; i < virtue.Flags.Length; i++)
            {
                string flag = virtue.Flags[i];
                var values = args
                            .SkipWhile(arg => arg != flag)
                            .TakeWhile(arg => !_Flags.Keys.Any(flg => (flag != flg) && flg == arg))
                            .ToArray();

                // A bare flag makes a bool true and a string empty; for other types the search
                // moves on to the next flag.
                if (values.Length == 1)
                    if (virtue.MemberInfoType.Equals(typeof(Boolean))) return new object[] { true };
                    else if (virtue.MemberInfoType.Equals(typeof(String))) return new object[] { "" };
                    else continue;
                else if (values.Length > 1)
                    return values.Tail();
            }

            return null;
        }

        static string DefaultUsage(string title, string description, ICliVirtue[] virtues)
        {
            var text = string.Format("\n{0}\n\n{1}\n\nUsage:\n\n", title, description);
            // Column widths are the longest joined flag text and the longest type name, each plus
            // one space of gap.
            var maxFlagsLength = virtues.Max(cli => cli.Flags.Flatten(PIPE).Length) + 1;
            var maxTypesLength = virtues.Max(cli => cli.MemberInfoType.Pretty().Length) + 1;

            // Header row: TYPE, FLAGS, then DESCRIPTION, in the same column order as the rows
            // below.
            text += PrintUsage("TYPE", maxTypesLength, "FLAGS", maxFlagsLength, "DESCRIPTION");


            // Rows are grouped by the virtue's Required, Option and BuiltIn properties, and empty
            // groups are left out.
            var required = virtues.Where(cli => cli.Required);
            if (!required.IsNullOrEmpty())
            {
                text += "\nRequired Arguments:\n\n";

                foreach (var cli in required)
                    text += PrintUsage(cli, maxFlagsLength, maxTypesLength);
            }

            var option = virtues.Where(cli => cli.Option);
            if (!option.IsNullOrEmpty())
            {
                text += "\nOptional Arguments:\n\n";

                foreach (var cli in option)
                    text += PrintUsage(cli, maxFlagsLength, maxTypesLength);
            }

            var builtin = virtues.Where(cli => cli.BuiltIn);
            if (!builtin.IsNullOrEmpty())
            {
                text += "\nBuilt-In Arguments:\n\n";

                foreach (var cli in builtin)
                    text += PrintUsage(cli, maxFlagsLength, maxTypesLength);
            }


            text += "\n";

            return text;
        }

        static string PrintUsage(ICliVirtue virtue, int flagWidth, int typeWidth)
        {
            return PrintUsage(virtue.MemberInfoType.Pretty(), typeWidth, virtue.Flags.Flatten(PIPE), flagWidth, virtue.Description);
        }

        static string PrintUsage(string column1, int width1, string column2, int width2, string column3)
        {
            // Type and flags are padded to the widths computed in DefaultUsage; the description is
            // left unpadded.
            return TAB + column1.PadRight(width1) + column2.PadRight(width2) + column3 + "\n";
        }




        /// <summary>
        /// Replaces the whole map, which drops any custom generators added earlier.
        /// </summary>
        public static void LoadDefaultGenerators()
        {
            Generators = new Dictionary<FlagTypes, Func<string, IEnumerable<string>>>();
            Generators[FlagTypes.Dos] = DosGenerator;
            Generators[FlagTypes.Gnu] = GnuGenerator;
            Generators[FlagTypes.Java] = JavaGenerator;
            Generators[FlagTypes.Posix] = PosixGenerator;
            Generators[FlagTypes.Microsoft] = MicrosoftGenerator;
        }

        /// <summary>
        /// /V or /v
        /// </summary>
        static IEnumerable<string> DosGenerator(string name)
        {
            // Upper case comes before lower case, following the order of MostSigChars: for
            // "Version", /V, /v, /E, /e and so on.
            foreach (var ch in CliBuilder.MostSigChars(name))
                foreach (var ret in new[] { char.ToUpper(ch), char.ToLower(ch) })
                    yield return SLASH + ret;
        }

        /// <summary>
        /// --version or --Version or --VERSION or --version1
        /// </summary>
        static IEnumerable<string> GnuGenerator(string name)
        {
            // Endless: every case variant is tried, then variants with 1, 2 and so on appended.
            // For a name that is already lower case, cases 0 and 1 repeat, which the claim check
            // simply skips.
            for (int i = 0; true; i++)
                for (int j = 0; j < 3; j++)
                {
                    var n = "";
                    switch (j)
                    {
                        case 0: n = name.ToLower(); break;
                        case 1: n = name; break;
                        case 2: n = name.ToUpper(); break;
                    }

                    if (i > 0) n += i;

                    yield return DASHX2 + n;
                }
        }


        /// <summary>
        /// -version= or -version1=
        /// </summary>
        static IEnumerable<string> JavaGenerator(string name)
        {
            // Endless numbered sequence, so this style always finds a free flag.
            for (int i = 0; true; i++)
            {
                var n = name;
                if (i > 0) n += i;

                yield return DASH + n + EQUALS;
            }
        }

        /// <summary>
        /// -v or -V
        /// </summary>
        static IEnumerable<string> PosixGenerator(string name)
        {
            // Like the DOS form, but lower case is tried before upper case; once every character
            // is claimed, the name gets no flag of this style.
            foreach (var ch in CliBuilder.MostSigChars(name))
                foreach (var ret in new[] { char.ToLower(ch), char.ToUpper(ch) })
                    yield return DASH + ret;
        }

        /// <summary>
        /// version= or version1=
        /// </summary>
        static IEnumerable<string> MicrosoftGenerator(string name)
        {
            // Endless, so a free flag always exists, such as "Name=", then "Name1=".
            for (int i = 0; true; i++)
            {
                var n = name;
                if (i > 0) n += i;

                yield return n + EQUALS;
            }
        }

        /// <summary>
        /// Distinct keeps first occurrences, so the order is: the first character, then the name's
        /// other letters in upper and then lower case, then Common.ATOZ and Common.atoz. "Help"
        /// starts H, E, L, P, h, e, l, p.
        /// </summary>
        static char[] MostSigChars(string text)
        {
            var list = new List<char>();
            list.Add(text.First());
            list.AddRange(text.ToUpper());
            list.AddRange(text.ToLower());

            list.AddRange(Common.ATOZ);
            list.AddRange(Common.atoz);

            return list.Distinct().ToArray();
        }

        static TTarget LoadConfigFiles<TTarget>(string[] configs)
        {
            var cli = default(TTarget);

            // With no LoadConfigs given, the program's own XML file is tried.
            if (configs.IsNullOrEmpty())
                configs = XmlFilename.MakeArray();

            // Files are tried in order; missing ones are skipped, and a file that fails is printed
            // so the next one can be tried. The first non-null result wins, and default is
            // returned when none succeeds.
            foreach (var config in configs)
                if (config.FileExists())
                {
                    try
                    {
                        cli = config.Deserialize<TTarget>();

                        if (cli != null)
                            break;
                    }
                    catch (Exception x)
                    {
                        x.Print();
                    }
                }

            return cli;
        }


        static void EvalVirtues(object target, ICliVirtue[] virtues)
        {
            // Required virtues run first, so a missing one throws before any optional member has
            // been set.
            foreach (var cli in virtues.OrderByDescending(cli => cli.Required))
            {
                EvalVirtue(target, cli);

                if (cli.Required && !cli.IsAssigned(target))
                    throw new ArgumentException("missing required flag");
            }
        }

        /// <summary>
        /// Parsed values win over Default; with neither, the member keeps its config or constructor
        /// value.
        /// </summary>
        static void EvalVirtue(object target, ICliVirtue virtue)
        {
            if (virtue.Values != null)
                Common.InvokeSetMember(virtue.MemberInfo, target, virtue.Values);
            else if (virtue.Default != null)
                Common.InvokeSetMember(virtue.MemberInfo, target, new object[] { virtue.Default });
        }


        /// <summary>
        /// Writes the target to the given path, so the file can later be named in LoadConfigs to
        /// load it back.
        /// </summary>
        static void SaveConfigFile<TTarget>(TTarget cli, string config)
        {
            cli.Serialize(config);
        }
    }
}
