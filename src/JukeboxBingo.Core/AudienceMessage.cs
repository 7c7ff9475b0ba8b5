/*
 * Holds every field the operator can send to the audience display in one mutable object, and turns
 * it into JSON for sending. Serialization goes through shared options whose resolver removes each
 * Settings property not named in the allow-list. Only display-related settings therefore travel
 * with the message, while the message's own properties are all written.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace JukeboxBingo.Core;

/// <summary>Display-state message sent from the operator to the audience display.</summary>
public sealed class AudienceMessage
{
    public long Sequence { get; set; }
    public string Command { get; set; } = "";
    public Settings Settings { get; set; } = new();
    public string Value { get; set; } = "";
    public string? Artist { get; set; }
    public string? Title { get; set; }
    public string Path { get; set; } = "";
    public string? VideoChannel { get; set; }
    public int Size { get; set; } = 5;
    public string Pattern { get; set; } = "Select Pattern";
    public HashSet<int> Custom { get; set; } = [];
    public bool ShowPattern { get; set; }
    public List<int> Calls { get; set; } = [];
    public int RollMilliseconds { get; set; }
    public int? Animated { get; set; }
    public double Position { get; set; }
    public double Volume { get; set; }
    public bool Playing { get; set; }
    public int Cell { get; set; }
    public int Monitor { get; set; } = 1;
    public int ProcessId { get; set; }

    /// <summary>
    /// The modifier matches these against the serializer's property names with ordinal,
    /// case-sensitive comparison. nameof keeps the entries in step when a Settings property is
    /// renamed. A new display setting must be added here, or it will never reach the display.
    /// </summary>
    private static readonly HashSet<string> DisplaySettings = new(StringComparer.Ordinal)
    {
        nameof(Settings.Background), nameof(Settings.Foreground),
        nameof(Settings.BackgroundImage), nameof(Settings.CustomLogo),
        nameof(Settings.GameDisplayText), nameof(Settings.GameArtistColor),
        nameof(Settings.GameTextShadow), nameof(Settings.GameShadowColor),
        nameof(Settings.TextFont), nameof(Settings.TextSize), nameof(Settings.TextBackground),
        nameof(Settings.TextForeground), nameof(Settings.TextAlignment), nameof(Settings.TextShadow),
        nameof(Settings.TextShadowColor), nameof(Settings.RollingBall),
        nameof(Settings.CallAnimation), nameof(Settings.NumberColors), nameof(Settings.NumberPattern),
        nameof(Settings.MarkNumberPattern), nameof(Settings.ClockBackground),
        nameof(Settings.ClockForeground), nameof(Settings.SlideBackground)
    };

    private static readonly JsonSerializerOptions WireOptions = new()
    {
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                type =>
                {
                    // The removal applies only to the Settings contract. It walks backwards so
                    // that RemoveAt does not shift properties that have not yet been checked.
                    if (type.Type == typeof(Settings))
                        for (int i = type.Properties.Count - 1; i >= 0; i--)
                            if (!DisplaySettings.Contains(type.Properties[i].Name))
                                type.Properties.RemoveAt(i);
                }
            }
        }
    };

    /// <summary>
    /// WireOptions is static and reused, so the trimmed Settings contract is built once and cached
    /// by the serializer rather than rebuilt for each message.
    /// </summary>
    public string ToWireJson() => JsonSerializer.Serialize(this, WireOptions);
}
