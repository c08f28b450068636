/*
 * Binds the page to the letters settings and, on refresh, shows which AI model is in use or why
 * none is.
 */
using System.Windows.Controls;
using System.Windows.Media;
using Ralrorex.Note.App.UI;
using Ralrorex.Note.Core;
using Ralrorex.Shell;
using Ralrorex.Write.App.Services;
using Ralrorex.Write.Core;

namespace Ralrorex.Letters.App.UI.Pages;

public partial class LettersProfilePage : UserControl, IRefreshable
{
	public LettersProfilePage()
	{
		InitializeComponent();
		Root.DataContext = LettersModule.Settings;
	}

	public void Refresh()
	{
		WriteModel model = Services.LetterAssistant.Model();
		ModelText.Text = model.Problem ?? "In use: " + model.Name;
		// Uses the success brush when the model reports no problem, and the warning brush
		// otherwise.
		ModelText.Foreground = (Brush)FindResource(model.Problem == null ? "RfSuccess" : "RfWarning");
	}
}
