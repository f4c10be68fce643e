using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using BitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;

namespace Notizi.Services;

/// <summary>
/// OCR über die eingebaute Windows-Engine. Kein Modell, keine Datei, kein Internet.
///
/// Was sie kann, liegt am Betriebssystem und an den installierten Sprachpaketen.
/// <see cref="IsAvailable"/> zeigt, was tatsächlich geht.
/// </summary>
public static class OcrService
{
    /// <summary>
    /// Any exception from querying the engine counts as "no OCR", so callers never see it.
    /// </summary>
    public static bool IsAvailable
    {
        get
        {
            try { return OcrEngine.AvailableRecognizerLanguages.Count > 0; }
            catch { return false; }
        }
    }

    public static IReadOnlyList<Language> AvailableLanguages
    {
        get
        {
            try { return OcrEngine.AvailableRecognizerLanguages.ToList(); }
            catch { return Array.Empty<Language>(); }
        }
    }

    /// <summary>
    /// Die systemeigene Sprache, wenn dafür ein Paket da ist, sonst irgendeine vorhandene.
    /// </summary>
    public static Language? DefaultLanguage
    {
        get
        {
            var available = AvailableLanguages;
            if (available.Count == 0) return null;

            // Matches on the two-letter code, so "de" accepts "de-DE" as well as "de-CH". The
            // first match in engine order wins, otherwise the first installed language.
            var ui = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return available.FirstOrDefault(l => l.LanguageTag.StartsWith(ui, StringComparison.OrdinalIgnoreCase))
                ?? available[0];
        }
    }

    /// <summary>Erkennt Text im Bild. Leerer String, wenn nichts erkannt wird.</summary>
    public static async Task<string> RecognizeAsync(BitmapSource image, Language? language = null)
    {
        // Without a language the engine chooses from the user profile languages. A null engine
        // means no matching language pack is installed.
        var engine = language != null
            ? OcrEngine.TryCreateFromLanguage(language)
            : OcrEngine.TryCreateFromUserProfileLanguages();

        if (engine == null)
            throw new InvalidOperationException(
                "Für die gewählte Sprache ist kein OCR-Paket installiert. Nachrüsten unter " +
                "Einstellungen › Zeit und Sprache › Sprache.");

        using var software = await ToSoftwareBitmapAsync(Prepare(image));
        var result = await engine.RecognizeAsync(software);

        // One recognised line per output line. An image with no lines gives an empty string.
        return string.Join(Environment.NewLine, result.Lines.Select(line => line.Text));
    }

    /// <summary>
    /// Die Engine hat eine obere Grenze für die Bildgröße, und kleine Bilder erkennt sie
    /// schlechter. Also: kleine Bilder vergrößern, dabei innerhalb der Grenze bleiben.
    /// </summary>
    private static BitmapSource Prepare(BitmapSource image)
    {
        var maximum = OcrEngine.MaxImageDimension;

        double scale = 1.0;
        // Only images with both sides under 500 px are doubled. For example, 300×400 becomes
        // 600×800, and 300×900 stays as it is.
        if (image.PixelWidth < 500 && image.PixelHeight < 500)
            scale = 2.0;

        double longest = Math.Max(image.PixelWidth, image.PixelHeight) * scale;
        // Shrinks the factor so the longest side lands exactly on the engine limit. This also
        // applies to unscaled images that exceed it.
        if (longest > maximum)
            scale *= maximum / longest;

        // Factors within 1 % of 1 return the original bitmap without a transform.
        if (Math.Abs(scale - 1.0) < 0.01) return image;

        var scaled = new TransformedBitmap(image, new ScaleTransform(scale, scale));
        // A frozen bitmap can be read from any thread, and the continuation after the await may
        // run elsewhere.
        scaled.Freeze();
        return scaled;
    }

    private static async Task<SoftwareBitmap> ToSoftwareBitmapAsync(BitmapSource image)
    {
        // The WPF bitmap reaches the WinRT decoder as PNG bytes.
        var png = ScreenCapture.ToPngBytes(image);

        using var stream = new InMemoryRandomAccessStream();
        using var writer = new DataWriter(stream);
        writer.WriteBytes(png);
        await writer.StoreAsync();
        await writer.FlushAsync();
        // Detached so that disposing the writer does not close the stream before it is decoded.
        writer.DetachStream();

        // Rewind after writing, otherwise the decoder starts at the end of the stream.
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        return await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
    }
}
