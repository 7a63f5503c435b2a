/*
 * A screen whose Awake also initialises the debugger with the shared systems type and a null
 * second argument.
 */
using Core.Localisation;
using Core.Utils;
using UI;
using UnityEngine;
using UnityEngine.UI;

public class TestLevelScreen : UI.Screen
{
    public TestLevelScreen() { }

    protected override void Awake()
    {
        base.Awake();

        Core.Debugging.Debugger.Init(typeof(SharedSystems.Systems), null);
    }
}
