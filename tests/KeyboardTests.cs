/*
 * Tests that typed characters and special keys become IKeyInputTriggerData, and that Escape and
 * Alt+F3 end the run unless an environment variable disables them. Dispose clears both variables
 * so that they do not carry over into other tests.
 */
using System;
using System.Linq;
using QuareRix.Base.Scripts.Common;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class KeyboardTests : StandInTest
{
    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("DISABLE_ESC_QUIT", null);
        Environment.SetEnvironmentVariable("DISABLE_ALT_F3_QUIT", null);
        base.Dispose();
    }

    [Fact]
    public void TypedCharactersAndSpecialKeysBecomeKeyTriggers()
    {
        var lKeys = new Recorder(typeof(IKeyInputTriggerData));
        Player.Start("installation");
        Type("aB");
        Type("{PageDown}{F8}");

        // Characters carry the KeyCode None, PageDown carries '\0' as its character, and F8
        // produces no key data.
        Assert.Equal(new[] { "a None", "B None", "\0 PageDown" }, lKeys.Of<IKeyInputTriggerData>().Select(k => k.Key + " " + k.KeyCode));
        Assert.False(Player.QuitRequested);
    }

    [Fact]
    public void EscapeQuits()
    {
        Player.Start("installation");
        Type("{Escape}");
        Assert.True(Player.QuitRequested);
    }

    [Fact]
    public void AltF3FiresF3ThenQuits()
    {
        var lKeys = new Recorder(typeof(IKeyInputTriggerData));
        Player.Start("installation");
        Type("{F3}");
        Assert.False(Player.QuitRequested);
        Type("{Hold LeftAlt}{F3}");
        // F3 fires key data on both presses, but only the press with Alt held requests a quit.
        Assert.Equal(2, lKeys.Of<IKeyInputTriggerData>().Count(k => k.KeyCode == KeyCode.F3));
        Assert.True(Player.QuitRequested);
    }

    [Fact]
    public void QuitKeysAreDisabledByNonZeroIntegers()
    {
        // Any non-zero integer disables a quit key, including -5. A disabled Escape fires no key
        // data either, while the disabled Alt+F3 still fires F3 once.
        Environment.SetEnvironmentVariable("DISABLE_ESC_QUIT", "-5");
        Environment.SetEnvironmentVariable("DISABLE_ALT_F3_QUIT", "1");
        var lKeys = new Recorder(typeof(IKeyInputTriggerData));
        Player.Start("installation");
        Type("{Escape}");
        Type("{Hold RightAlt}{F3}");
        Assert.False(Player.QuitRequested);
        Assert.Single(lKeys.Of<IKeyInputTriggerData>(), k => k.KeyCode == KeyCode.F3);
        Assert.DoesNotContain(lKeys.Of<IKeyInputTriggerData>(), k => k.KeyCode == KeyCode.Escape);
    }
}
