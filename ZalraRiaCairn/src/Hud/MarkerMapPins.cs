using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cairn.Hud
{
    /// <summary>
    /// A reached map pin, in the form the planner sorts, shows, and stores it by:
    /// its type trimmed, a missing name empty.
    /// </summary>
    public sealed class MapPinInfo
    {
        public MapPinInfo(string type, float x, float z, string name)
        {
            Type = (type ?? "").Trim();
            X = x;
            Z = z;
            Name = name ?? "";
        }

        /// <summary>The pin type, exactly as the game draws it.</summary>
        public string Type { get; }
        public float X { get; }
        public float Z { get; }
        public string Name { get; }
    }

    /// <summary>
    /// One pin with the key the marker panel stores it by and how it is
    /// currently chosen.
    /// </summary>
    public sealed class MarkerMapPin
    {
        internal MarkerMapPin(MapPinInfo pin, string entry, MarkerShown shown)
        {
            Pin = pin;
            Entry = entry;
            Shown = shown;
        }

        public MapPinInfo Pin { get; }
        /// <summary>The store key the toggle row edits.</summary>
        public string Entry { get; }
        public MarkerShown Shown { get; }
    }

    /// <summary>
    /// One pin type with how many pins it holds and whether its own type
    /// entry is chosen — the state one click on its toggle changes, marking
    /// or removing every pin of it at once.
    /// </summary>
    public sealed class MarkerTypeGroup
    {
        internal MarkerTypeGroup(string type, int count, bool chosen)
        {
            Type = type;
            Count = count;
            Chosen = chosen;
        }

        /// <summary>The pin type, exactly as the game draws it.</summary>
        public string Type { get; }
        /// <summary>How many listed pins the type holds.</summary>
        public int Count { get; }
        /// <summary>Whether the type's own entry is chosen.</summary>
        public bool Chosen { get; }
        /// <summary>The store entry one choice of this type controls.</summary>
        public string Entry => TypeEntry(Type);

        internal static string TypeEntry(string type)
        {
            return "type:" + type;
        }
    }

    /// <summary>
    /// The result of switching one pin: the choices after the switch, and
    /// whether that switch changed them — a pin the type alone already marks
    /// changes nothing, and the panel says so.
    /// </summary>
    public readonly struct MarkerToggle
    {
        public MarkerToggle(MarkerChoices choices, bool changed, bool shownByType)
        {
            Choices = choices;
            Changed = changed;
            ShownByType = shownByType;
        }

        public MarkerChoices Choices { get; }
        public bool Changed { get; }
        /// <summary>The pin's own choice could not be removed: its type alone marks it.</summary>
        public bool ShownByType { get; }
    }

    /// <summary>
    /// The pure plan behind the Map Markers panel's large map: which reached
    /// pins it lists and how one toggle edits the marker store — including
    /// marking or removing every pin of a type at once.
    /// </summary>
    public sealed class MarkerMapPlan
    {
        private MarkerMapPlan(IReadOnlyList<MarkerMapPin> pins, IReadOnlyList<MarkerTypeGroup> types)
        {
            Pins = pins;
            Types = types;
        }

        /// <summary>Every reached pin, in one stable order the panel's indices follow.</summary>
        public IReadOnlyList<MarkerMapPin> Pins { get; }

        /// <summary>The reached pin types, in the same stable order, one group a type.</summary>
        public IReadOnlyList<MarkerTypeGroup> Types { get; }

        /// <summary>
        /// Plans the panel from the reached pins and the current choices. Pins
        /// with a non-finite position, or whose type entry the store would
        /// reject, are skipped; the rest sort by type, name and position so
        /// the listing never changes between opens.
        /// </summary>
        public static MarkerMapPlan Build(IEnumerable<MapPinInfo> pins, MarkerChoices choices)
        {
            if (pins == null)
            {
                throw new ArgumentNullException(nameof(pins));
            }
            if (choices == null)
            {
                throw new ArgumentNullException(nameof(choices));
            }

            // Pins the store could not key by type are dropped here, so every listed pin has a
            // valid type entry and Toggle never has to check it. The sort uses ordinal type and
            // case-insensitive name, then X and Z, so the same pins give the same indices each
            // time the panel opens.
            List<MapPinInfo> stored = pins
                .Where(p => p != null && Finite(p.X) && Finite(p.Z)
                    && MarkerChoices.IsEntry(MarkerTypeGroup.TypeEntry(p.Type)))
                .OrderBy(p => p.Type, StringComparer.Ordinal)
                .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p.X)
                .ThenBy(p => p.Z)
                .ToList();

            var planned = new List<MarkerMapPin>(stored.Count);
            foreach (MapPinInfo pin in stored)
            {
                // The pin key comes from the already-trimmed type and the raw position, so Toggle
                // edits exactly the entry that Build looked up.
                string entry = MarkerChoices.PinKey(pin.X, pin.Z, pin.Type);
                MarkerShown shown;
                // A chosen type entry outranks the pin's own entry: a pin stored both ways reads
                // ByType, because removing its own entry would leave it marked.
                if (choices.Contains(MarkerTypeGroup.TypeEntry(pin.Type)))
                {
                    shown = MarkerShown.ByType;
                }
                else
                {
                    shown = choices.Contains(entry) ? MarkerShown.ByPin : MarkerShown.Hidden;
                }
                planned.Add(new MarkerMapPin(pin, entry, shown));
            }

            // Stored is already type-sorted, so the groups come out in one
            // stable order too.
            List<MarkerTypeGroup> types = stored
                .GroupBy(p => p.Type, StringComparer.Ordinal)
                .Select(g => new MarkerTypeGroup(
                    g.Key, g.Count(), choices.Contains(MarkerTypeGroup.TypeEntry(g.Key))))
                .ToList();

            return new MarkerMapPlan(planned.AsReadOnly(), types.AsReadOnly());
        }

        /// <summary>
        /// Switches pin <paramref name="index" />: adds or removes its own
        /// entry, unless its type alone already marks it. An index outside
        /// the listing changes nothing.
        /// </summary>
        public MarkerToggle Toggle(int index, MarkerChoices choices)
        {
            if (choices == null)
            {
                throw new ArgumentNullException(nameof(choices));
            }
            // Indices refer to the Pins built from earlier choices; an index out of range returns
            // the same choices, unchanged and not shown by type.
            if (index < 0 || index >= Pins.Count)
            {
                return new MarkerToggle(choices, false, false);
            }

            MarkerMapPin pin = Pins[index];
            if (choices.Contains(MarkerTypeGroup.TypeEntry(pin.Pin.Type)))
            {
                // The type alone marks the pin; removing its own entry would
                // change nothing, so the switch reports the situation instead.
                return new MarkerToggle(choices, false, true);
            }

            // The switch is a plain flip of the pin's own entry, so two toggles in a row bring
            // back the original choices.
            MarkerChoices next = choices.Contains(pin.Entry)
                ? choices.Without(pin.Entry)
                : choices.With(pin.Entry);
            return new MarkerToggle(next, true, false);
        }

        /// <summary>
        /// Switches every pin of <paramref name="type" /> through its type
        /// entry: a chosen entry is removed, otherwise it is added.
        /// </summary>
        public MarkerChoices ToggleType(string type, MarkerChoices choices)
        {
            if (choices == null)
            {
                throw new ArgumentNullException(nameof(choices));
            }

            // The type is trimmed the same way MapPinInfo trims it, so " Boss " and "Boss" toggle
            // the same entry. A null type becomes the entry "type:".
            string entry = MarkerTypeGroup.TypeEntry((type ?? "").Trim());
            if (!MarkerChoices.IsEntry(entry))
            {
                // Not representable in the store: nothing can be marked, so
                // nothing is removed either.
                return choices;
            }

            return choices.Contains(entry) ? choices.Without(entry) : choices.With(entry);
        }

        private static bool Finite(float v)
        {
            // NaN or an infinite position would make the sort order and the stored key unstable,
            // so such pins are never listed.
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }
    }
}
