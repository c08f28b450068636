namespace Ralrorex.Flow.App.UI.Pages;
