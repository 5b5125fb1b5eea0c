/*
 * Checks that every theme in ThemeNames defines the same brush keys.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace QuaroZo.Tests;

public class ThemeTests
{
    [Fact]
    public void EveryThemeDefinesTheSameBrushes()
    {
        var themes = (string[])typeof(MainWindow)
            .GetField("ThemeNames", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .GetValue(null)!;
        // Keys are sorted, so the order a theme lists them in does not matter.
        var keys = themes
            .Select(theme => ((IReadOnlyDictionary<string, string>)Reflect.Call("GetThemeColors", theme)!).Keys.OrderBy(key => key))
            .ToList();

        // Every set must match the first exactly: no key missing and none extra.
        Assert.All(keys, set => Assert.Equal(keys[0], set));
    }
}
