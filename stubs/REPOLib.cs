// Stand-in for REPOLib's valuable registration: registered prefabs become loadable and join the named presets.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class ValuablePresets
    {
        // src reads it as the preset asset itself (LevelValuables), named "Valuables - Generic".
        public static LevelValuables GenericValuablePreset => StandInGame.Preset("Valuables - Generic");
    }

    public static class Valuables
    {
        internal static readonly List<PrefabRef> registered = new();
        public static IReadOnlyList<PrefabRef> RegisteredValuables => registered;

        public static PrefabRef? RegisterValuable(GameObject prefab, List<string> presets)
        {
            if (prefab == null || !prefab.TryGetComponent(out ValuableObject valuable)) return null;
            var path = "Valuables/" + prefab.name;
            if (registered.Exists(known => known.ResourcePath == path)) return null;
            var reference = new PrefabRef(path);
            Resources.Put(path, prefab);
            foreach (var preset in presets) StandInGame.Preset(preset).For(valuable.volumeType).Add(reference);
            registered.Add(reference);
            return reference;
        }
    }
}
