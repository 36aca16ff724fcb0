/*
 * Matches a reported graphics adapter name against the fixed Amd list by comparing normalized
 * keys, so differences in case, spacing, punctuation or trademark signs still match.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorriVel.Imager.Core;
public static class GraphicsModels {
    public static readonly string[] Amd = ["AMD Radeon RX 470","AMD Radeon RX 480","AMD Radeon RX 570","AMD Radeon RX 580","AMD Radeon RX 590","AMD Radeon RX Vega 56","AMD Radeon RX Vega 64","AMD Radeon VII","AMD Radeon RX 5500 XT","AMD Radeon RX 5600 XT","AMD Radeon RX 5700 XT","AMD Radeon RX 6800 XT","AMD Radeon RX 7600","AMD Radeon RX 7700 XT","AMD Radeon RX 7800 XT","AMD Radeon RX 7900 XT","AMD Radeon RX 7900 XTX","AMD Radeon 660M","AMD Radeon 680M","AMD Radeon 760M","AMD Radeon 780M"];
    public static string? MatchAmd(string? value) {
        // Blank input and names longer than 160 characters return null before any normalization or
        // regex work.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 160) return null;
        // Every list entry is normalized again on each call, and the first entry with an equal key
        // wins. Normalize throws ArgumentException on invalid Unicode, such as a lone surrogate,
        // and that case is reported as no match.
        try { var key = NormalizeModel(value); return Amd.FirstOrDefault(model => NormalizeModel(model) == key); }
        catch (ArgumentException) { return null; }
    }
    internal static string NormalizeModel(string name) {
        name = name.Normalize(System.Text.NormalizationForm.FormKC).ToUpperInvariant();
        // Strips trademark signs and the three listed words (whole words only), then the next step
        // keeps only A-Z and 0-9, so 'X (TM) 12 a' becomes 'X12A'.
        name = Regex.Replace(name, @"\(TM\)|\(R\)|[®™]|\b(AMD|RADEON|GRAPHICS)\b", "");
        return Regex.Replace(name, "[^A-Z0-9]", "");
    }
}
