/*
 * Loads the application logo from the embedded Avalonia assets as a window icon.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using System;
using System.IO;

namespace GUI;

public static class AppIcon
{
    private static readonly Uri Source = new("avares://AutocamGUI/Assets/logo.png");

    public static WindowIcon Load()
    {
        using Stream stream = AssetLoader.Open(Source);
        return new WindowIcon(stream);
    }
}
