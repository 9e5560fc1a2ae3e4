/*
 * Settable data holder: an id, three float arrays, an integer channel, text, and an active flag
 * defaulting to true.
 */
using System.Text.Json;
using UnityEngine;

namespace DALVOTEC.ZenroLix;

internal sealed class PlacedRecord
{
    public string Id { get; set; }
    public float[] Pos { get; set; }
    public float[] Rot { get; set; }
    public int Channel { get; set; }
    public bool Active { get; set; } = true;
    public string Text { get; set; }
    public float[] Extra { get; set; }
}
