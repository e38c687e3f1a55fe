using Avalonia.Controls;

namespace LongshotLauncher.Views
{
	///<summary>The alert that asks how to edit a save: what to give, where to put Link, or which save to copy it to. Review asks the save editor; Cancel goes back.</summary>
	public sealed partial class SaveEditAskView : UserControl
	{
		public SaveEditAskView()
		{
			// Loads the markup; its bindings expect a SaveEditAskViewModel DataContext.
			InitializeComponent();
		}
	}
}
