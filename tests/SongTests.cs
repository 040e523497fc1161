/*
 * Checks that the plugin, run through Harness.Play, decodes six WAV files from its folder into
 * clips held on static Plugin fields. The second test hides two files and writes a header-only WAV
 * in place of one. It expects each failure to be logged and its field left null while the other
 * songs load. The finally block restores the originals for later tests.
 */
using System.IO;
using ValsaFen;
using Xunit;

public class SongTests
{
    [Fact]
    public void Awake_loads_the_six_songs_from_beside_the_plugin()
    {
        Harness.Play();
        foreach (var song in new[] { Plugin.Melody, Plugin.EdwardMelody, Plugin.WolfMelody, Plugin.MoonPrismSong, Plugin.MoonWaltzSong, Plugin.BannerMelody })
        {
            Assert.NotNull(song);
            Assert.Equal(2f, song.length, 2);
        }
        var wav = File.ReadAllBytes(Path.Combine(Harness.Folder, "moon-waltz.wav"));
        // Offset 22 of a canonical WAV header holds the channel count, so the clip's channel count
        // must match the file's.
        Assert.Equal(System.BitConverter.ToInt16(wav, 22), Plugin.MoonWaltzSong!.channels);
        Assert.Contains("[Info   :ValsaFen] Moon Palace Music Box audio loaded: 2.00s, 2 channel(s).", Harness.Log);
    }

    [Fact]
    public void A_missing_or_empty_song_is_logged_and_left_null()
    {
        var waltz = Path.Combine(Harness.Folder, "moon-waltz.wav");
        var prism = Path.Combine(Harness.Folder, "moon-prism.wav");
        File.Move(waltz, waltz + ".away");
        File.Move(prism, prism + ".away");
        try
        {
            // A WAV header with no samples after it.
            var header = File.ReadAllBytes(prism + ".away")[..44];
            // Offset 4 is the RIFF size, the file length minus 8, so 44 − 8 = 36. Offset 40 is the
            // data size, set to 0.
            System.BitConverter.GetBytes(36).CopyTo(header, 4);
            System.BitConverter.GetBytes(0).CopyTo(header, 40);
            File.WriteAllBytes(prism, header);
            Harness.Play();
            Assert.Contains("[Error  :ValsaFen] Missing Moon Palace Music Box audio: " + waltz, Harness.Log);
            Assert.Contains("[Error  :ValsaFen] Moon Prism Wand audio decoded to an empty clip.", Harness.Log);
            Assert.Null(Plugin.MoonWaltzSong);
            Assert.Null(Plugin.MoonPrismSong);
            Assert.NotNull(Plugin.Melody);
        }
        finally
        {
            // Overwrite is needed because the prism path now holds the header-only file.
            File.Move(waltz + ".away", waltz, true);
            File.Move(prism + ".away", prism, true);
        }
    }
}
