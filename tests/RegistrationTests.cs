using System.Linq;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

public class RegistrationTests
{
    [Fact]
    public void Awake_registers_all_31_valuables_under_the_generic_preset_with_their_sizes()
    {
        Harness.Load();
        var generic = ValuablePresets.GenericValuablePreset;
        var registered = Valuables.RegisteredValuables;
        Assert.Equal(31, registered.Count);
        Assert.DoesNotContain("registration failed", Harness.Log);
        Assert.Equal(31, Harness.Log.Split('\n').Count(line => line.StartsWith("[Info   :ValsaFen] Registered Valuables/")));
        ValuableVolume.Type SizeOf(string name) =>
            Resources.Load<GameObject>("Valuables/" + name)!.GetComponent<ValuableObject>()!.volumeType;
        Assert.Equal(ValuableVolume.Type.Medium, SizeOf("Valuable CD Player «Pingy Wingy»"));
        Assert.Equal(ValuableVolume.Type.Big, SizeOf("Valuable Sparkly Edward"));
        Assert.Equal(ValuableVolume.Type.Big, SizeOf("Valuable Tears of Obesity by Salem (STW)"));
        Assert.Equal(ValuableVolume.Type.Small, SizeOf("Valuable Vanilly 2.0.0.7."));
        Assert.Equal(31, generic.tiny.Count + generic.small.Count + generic.medium.Count + generic.big.Count);
    }
}
