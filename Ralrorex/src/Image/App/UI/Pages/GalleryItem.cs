using Ralrorex.Image.Core;

namespace Ralrorex.Image.App.UI.Pages;

/// <summary>One picture in the Create page's gallery.</summary>
public sealed record GalleryItem(CreatedPicture Picture);
