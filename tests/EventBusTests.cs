/*
 * Tests for the EventManager bus. Registered triggers emit typed data, registered actions receive
 * it according to its type, and Recorder instances collect every piece of data of the types they
 * name. The tests check that data is delivered once, that nothing reaches an action after its
 * component is destroyed, that the common triggers and actions pass their fields through intact,
 * and how URLQueryData parses query strings.
 */
using System.Collections.Generic;
using System.Linq;
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Action;
using QuareRix.Base.Scripts.Common.Triggers;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class EventBusTests : StandInTest
{
    /// <summary>
    /// A component whose own trigger and action meet on the bus.
    /// </summary>
    private class Echo : AMonoBehaviourTriggerAction
    {
        public readonly QuareRix.Base.Scripts.Common.Triggers.KeyInputTrigger m_trigger = new QuareRix.Base.Scripts.Common.Triggers.KeyInputTrigger();
        public readonly KeyInputAction m_action = new KeyInputAction();
        public readonly List<char> m_keys = new List<char>();
        protected override ATrigger Trigger { get { return m_trigger; } }
        protected override AAction Action { get { return m_action; } }

        /// <summary>
        /// Hooks the component's own action, so every key that reaches it is appended to m_keys.
        /// </summary>
        protected override void AAwake()
        {
            m_action.OnKeyInput += (_key, _code) => m_keys.Add(_key);
        }
    }

    [Fact]
    public void DataReachesActionsByTypeOnceAndNotAfterDestroy()
    {
        var lEcho = new GameObject("Echo").AddComponent<Echo>();
        var lPlates = new Recorder(typeof(IPlateChangedTriggerData));
        var lKeys = new Recorder(typeof(ITriggerData));

        // The 'k' arrives even though the trigger is registered only afterwards, so adding the
        // component already put its trigger on the bus. Registering it again does not double
        // delivery: the recorder counts 2, not 3.
        lEcho.m_trigger.SetKeyInput('k', KeyCode.None);
        EventManager.Instance.RegisterTrigger(lEcho.m_trigger);
        lEcho.m_trigger.SetKeyInput('l', KeyCode.None);

        Assert.Equal(new[] { 'k', 'l' }, lEcho.m_keys);
        Assert.Equal(2, lKeys.Received.Count);
        // Key data is not IPlateChangedTriggerData, so the plate recorder gets none.
        Assert.Empty(lPlates.Received);

        // After the destroy, the 'm' still reaches the ITriggerData recorder, bringing its count
        // to 3, but the destroyed component's action no longer receives anything.
        Object.DestroyImmediate(lEcho.gameObject);
        var lOther = new QuareRix.Base.Scripts.Common.Triggers.KeyInputTrigger();
        EventManager.Instance.RegisterTrigger(lOther);
        lOther.SetKeyInput('m', KeyCode.None);
        Assert.Equal(new[] { 'k', 'l' }, lEcho.m_keys);
        Assert.Equal(3, lKeys.Received.Count);
    }

    [Fact]
    public void CommonTriggersCarryTheirDataToTheCommonActions()
    {
        // Aggregates bundle several triggers and actions under one registration; GetTrigger and
        // GetAction pick out a member by its type.
        var lTrigger = new AggregateTrigger(new RFIDTagChangedTrigger(), new PlateChangedTrigger(), new ShiftXEventTrigger(),
            new ColorChangeTrigger(), new MaterialChangeTrigger());
        var lAction = new AggregateAction(new RFIDTagChangedAction(), new ShiftXEventAction(), new MaterialChangeAction(), new ObjectChangedAction());
        EventManager.Instance.RegisterTrigger(lTrigger);
        EventManager.Instance.RegisterAction(lAction, new GameObject("Owner"));
        var lColors = new Recorder(typeof(IColorChangeTriggerData));
        var lLog = new List<string>();
        lAction.GetAction<RFIDTagChangedAction>().OnTagChanged += (t, d, e) => lLog.Add(t + " " + d + " " + e);
        lAction.GetAction<ShiftXEventAction>().OnShiftXEvent += (a, t, x, v, g) => lLog.Add(a + " " + t + " " + x + " " + v + " " + (g ?? "null"));
        lAction.GetAction<MaterialChangeAction>().OnMaterialChanged += m => lLog.Add(m.ParentName + "/" + m.MeshName + ":" + m.NewMaterial + " " + m.Query.Query);

        lTrigger.GetTrigger<RFIDTagChangedTrigger>().TriggerRFIDTagChanged("abc");
        lTrigger.GetTrigger<RFIDTagChangedTrigger>().TriggerRFIDTagChanged("def", 2, EmitterDeviceType.PhidgetRFIDReader);
        lTrigger.GetTrigger<ShiftXEventTrigger>().TriggerShiftXEvent(ShiftXAction.Store);
        lTrigger.GetTrigger<MaterialChangeTrigger>().SetMaterial("Root", "Cap", "Gold", new URLQueryData("mat", "a=1"));
        lTrigger.GetTrigger<ColorChangeTrigger>().SetColor("Root", "Cap", Color.red);

        // The short RFID call defaults to id 0 and an Unknown device. A bare Store leaves type and
        // axis at None, value at 0 and the tag null. No action here handles color, so the color
        // data reaches only the recorder.
        Assert.Equal(new[] { "abc 0 Unknown", "def 2 PhidgetRFIDReader", "Store None None 0 null", "Root/Cap:Gold mat" }, lLog);
        Assert.Equal(Color.red, lColors.Of<IColorChangeTriggerData>().Single().NewColor);
        // The emitted data types follow the order of the aggregate's members, with the RFID
        // trigger first and the plate trigger second.
        Assert.Equal(new[] { typeof(IRFIDTagChangedTriggerData), typeof(IPlateChangedTriggerData) }, lTrigger.EmittedTriggerDataTypes.Take(2));
    }

    [Fact]
    public void UrlQueryDataSplitsPairsAndParsesTypedValues()
    {
        // In this query, "a" appears twice and the later 2 wins. "b=x=y" and the valueless "flag"
        // are dropped. "%20" is kept as is. "FF000080" reads as RRGGBBAA, giving r = 1, g = 0 and
        // alpha = 128/255. Enum values are matched by name: an unknown name fails, and a missing
        // parameter fails and leaves the default None. Names are listed in first-seen order, each
        // one once.
        var lQuery = new URLQueryData("shiftx", "action=Store&a=1&a=2&b=x=y&flag&f=0.5&c=FF000080&t=a%20b&on=true&e=Bogus");

        Assert.True(lQuery.TryGetParameterValue("a", out int lInt) && lInt == 2);
        Assert.True(lQuery.TryGetParameterValue("f", out float lFloat) && lFloat == 0.5f);
        Assert.True(lQuery.TryGetParameterValue("on", out bool lBool) && lBool);
        Assert.True(lQuery.TryGetParameterValue("t", out string lText) && lText == "a%20b");
        Assert.True(lQuery.TryGetParameterValue("c", out Color lColor) && lColor.r == 1f && lColor.g == 0f && lColor.a == 128 / 255f);
        Assert.True(lQuery.TryGetParameterValue("action", out ShiftXAction lAction) && lAction == ShiftXAction.Store);
        Assert.False(lQuery.TryGetParameterValue("e", out ShiftXAction _));
        Assert.False(lQuery.TryGetParameterValue("axis", out ShiftXAxis lAxis));
        Assert.Equal(ShiftXAxis.None, lAxis);
        Assert.False(lQuery.TryGetParameterValue("b", out string lMissing));
        Assert.Null(lMissing);
        Assert.Equal(new[] { "action", "a", "f", "c", "t", "on", "e" }, lQuery.ParameterNames);
    }
}
