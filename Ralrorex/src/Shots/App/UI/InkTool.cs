namespace Ralrorex.Shots.App.UI;

/// <summary>Which tool the ink window uses: pick an area, or draw, or mark the screen.</summary>
internal enum InkTool { Area, Pen, Marker, Box, Arrow }
