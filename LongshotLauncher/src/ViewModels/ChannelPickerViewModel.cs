using System.Linq;
using LongshotLauncher.Core;

namespace LongshotLauncher.ViewModels;

/// <summary>Choose which version to install (stable or nightly) and start that build.</summary>
public sealed class ChannelPickerViewModel : ViewModelBase
{
    /// <summary>Stable first: it is the tested version, the one a new player wants.</summary>
    public static readonly (string Id, string Name, string About)[] All =
    {
        ("stable",  Tr.N("Stable"),
         Tr.N("The tested version. Best for playing.")),
        ("nightly", Tr.N("Nightly"),
         Tr.N("The newest development build, with every change of the day.")),
    };

    private string pick;

    /// <summary>
    /// The extra sentence shows only while Settings has no channel of its own and the launcher's
    /// own default is this channel.
    /// </summary>
    public static string AboutOf(LauncherService service, string id, string about) =>
        service.Settings.DefaultChannel == null && service.DefaultChannel == id
            ? Tr.Sentences(Tr.T(about), Tr.T("It follows the launcher until you pick one in Settings."))
            : Tr.T(about);
    /// <summary>
    /// An unknown id matches no entry, so the default tuple has a null Name and the raw id is shown
    /// instead.
    /// </summary>
    public static string NameOf(string id) =>
        All.FirstOrDefault(c => c.Id == id).Name is { } name ? Tr.T(name) : id;

    public ChannelPickerViewModel(MainViewModel main, string start)
    {
        Main = main;
        // Rows are built once, so Known and Have reflect the builds at the time the dialog opened.
        Rows = All.Select(c => new Row(this, c.Id, c.Name,
            AboutOf(main.Service, c.Id, c.About), main.Service.NewestOf(c.Id),
            Has(main.Service.NewestOf(c.Id)))).ToList();
        pick = start;
        GoCommand = new Command(Go, () => Version != null);
        CancelCommand = new Command(() => Main.Modal = null);
    }

    private bool Has(string v) => v != null && Main.Service.Registry.Builds.Any(b => b.Version == v);

    public MainViewModel Main { get; }
    /// <summary>One row per channel, stable first, so they always read in that order.</summary>
    public System.Collections.Generic.IReadOnlyList<Row> Rows { get; }
    public Command GoCommand { get; }
    public Command CancelCommand { get; }

    public string Pick
    {
        get => pick;
        // Only a real change notifies: every row's check mark, the texts that depend on the pick,
        // and GoCommand, which is enabled only when the channel has a version.
        set { if (!Set(ref pick, value)) return; foreach (var r in Rows) r.Changed(); RaiseAll(nameof(Again), nameof(GoText)); GoCommand.Changed(); }
    }

    private string Version => Main.Service.NewestOf(pick);
    /// <summary>The chosen channel already has a build.</summary>
    public bool Again => Has(Version);
    public string GoText => Version == null ? Tr.T("Continue")
        : Tr.F(Again ? "Rebuild {0}" : "Continue with {0}", Versions.Shown(Version));

    private void Go()
    {
        Main.Modal = null;
        // The channel is passed, not the version, so the build starts from that channel's newest
        // version.
        Main.Home.StartBuild(pick);
    }

    /// <summary>One of the two, carrying the version it would install right now.</summary>
    public sealed class Row : ViewModelBase
    {
        private readonly ChannelPickerViewModel owner;
        private readonly string version;

        public Row(ChannelPickerViewModel owner, string id, string name, string about, string version, bool have)
        {
            this.owner = owner;
            Id = id;
            this.name = name;
            About = about;
            this.version = version;
            Have = have;
        }

        public string Id { get; }
        /// <summary>
        /// The untranslated text is kept and translated on each read.
        /// </summary>
        public string Name => Tr.T(name);

        private readonly string name;

        public string About { get; }
        public string Version => version == null ? Tr.T("Not found") : Versions.Shown(version);
        /// <summary>A version was found for this channel.</summary>
        public bool Known => version != null;
        /// <summary>A build of that version is already installed.</summary>
        public bool Have { get; }
        public bool IsRelease => Id == "stable";
        public bool IsNightly => Id == "nightly";
        public string Tag => Id;

        /// <summary>The row is picked, and Pick follows it.</summary>
        public bool IsPicked
        {
            get => owner.Pick == Id;
            // A radio group also sets the old row to false; only true changes Pick, so that never
            // clears the choice.
            set { if (value) owner.Pick = Id; }
        }

        /// <summary>The group changed: tell this row so its check mark follows the choice.</summary>
        public void Changed() => Raise(nameof(IsPicked));
    }
}
