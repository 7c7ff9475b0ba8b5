using System.Text.Json;
using JukeboxBingo.Core;

namespace JukeboxBingo.Tests;

public class AudienceMessageTests
{
    [Fact]
    public void WireCarriesDisplaySettingsOnly()
    {
        // Every PRIVATE value must stay off the wire, while the display fields beside it must
        // survive serializing and deserializing on the audience side.
        var message = new AudienceMessage { Command = "Song", Settings = new Settings
        {
            Playlist = ["PRIVATE-PLAYLIST"], Slides = ["PRIVATE-SLIDES"], BingoFolder = "PRIVATE-FOLDER", Text = "PRIVATE-TEXT",
            MarkNumberPattern = true, SlideBackground = "Navy", TextSize = 20, GameArtistColor = "#00FF00",
        } };
        message.Settings.NumberColors["rbingo_background"] = "Pink";
        var wire = message.ToWireJson();
        Assert.DoesNotContain("PRIVATE", wire);
        var received = JsonSerializer.Deserialize<AudienceMessage>(wire)!;
        Assert.Equal(("Song", true, "Navy", 20.0, "#00FF00", "Pink"), (received.Command, received.Settings.MarkNumberPattern,
            received.Settings.SlideBackground, received.Settings.TextSize, received.Settings.GameArtistColor, received.Settings.NumberColors["rbingo_background"]));
    }
}
