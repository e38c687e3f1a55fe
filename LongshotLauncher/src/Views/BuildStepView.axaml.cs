/*
 * Shows a build step's log as coloured text in a scroll viewer and keeps it pinned to the bottom
 * while following is on. Scroll events switch following off when the user scrolls up and back on
 * when they return to the bottom. View model property changes rebuild the text or turn following
 * on again.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using LongshotLauncher.ViewModels;

namespace LongshotLauncher.Views;

public sealed partial class BuildStepView : UserControl
{
    private BuildStepViewModel? vm;

    public BuildStepView()
    {
        InitializeComponent();

        LogScroll.ScrollChanged += (_, e) =>
        {
            if (vm is null)
                return;
            
            // An upward scroll with no shrinking content means the user scrolled away. A pure
            // offset change re-checks whether they landed at the bottom.
            if (e.OffsetDelta.Y < 0 && e.ExtentDelta.Y >= 0)
                vm.Following = false;
            
            else if (e.ExtentDelta.Y == 0 && e.OffsetDelta.Y != 0)
                vm.Following = AtBottom();

            // The content size changed while following, so scroll to the end again.
            if (vm.Following && e.ExtentDelta.Y != 0)
                FollowLater();
        };

        DataContextChanged += (_, _) =>
        {
            // Unhook the old view model so a replaced DataContext stops triggering rebuilds.
            if (vm is not null)
                vm.PropertyChanged -= Changed;
            
            vm = DataContext as BuildStepViewModel;
            
            if (vm is not null)
                vm.PropertyChanged += Changed;
            
            WriteLog();
        };
    }

    /// <summary>
    /// Allows 4 pixels of slack: offset 596 plus viewport 200 against extent 800 counts as the
    /// bottom.
    /// </summary>
    private bool AtBottom() => LogScroll.Offset.Y + LogScroll.Viewport.Height >= LogScroll.Extent.Height - 4;
    
    /// <summary>
    /// Following is checked again when the posted action runs, since the user may have scrolled up
    /// in between.
    /// </summary>
    private void FollowLater() => Dispatcher.UIThread.Post(() => { if (vm?.Following == true) LogScroll.ScrollToEnd(); }, DispatcherPriority.Background);
    
    private void WriteLog()
    {
        if (vm is null || !vm.ShowLog)
            return;
        
        Avalonia.Controls.Documents.InlineCollection inlines = [];
        var first = true;
        
        foreach ((Core.LogLevel level, string text) in vm.LogLines)
        {
            // Breaks go only between entries, so there is no trailing empty line.
            if (!first)
                inlines.Add(new Avalonia.Controls.Documents.LineBreak());
            
            first = false;
            
            inlines.Add(new Avalonia.Controls.Documents.Run(Core.LogLevels.Prefix(level) + "  ")
            {
                Foreground = Controls.LogColors.Of(level),
                FontWeight = Avalonia.Media.FontWeight.SemiBold
            });
            
            inlines.Add(new Avalonia.Controls.Documents.Run(text));
        }
        
        LogBlock.Inlines = inlines;
    }
    
    private void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (vm is null)
            return;
        
        if (e.PropertyName == nameof(BuildStepViewModel.LogText))
            WriteLog();
        
        // Showing the log, or changing the level or search, resumes following.
        if (
            e.PropertyName == nameof(BuildStepViewModel.ShowLog) && vm.ShowLog ||
            e.PropertyName is nameof(BuildStepViewModel.Level) or nameof(BuildStepViewModel.Search)
        )
        {
            vm.Following = true;
            FollowLater();
        }
    }
}
