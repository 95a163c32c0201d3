/*
 * Stores the catapult's audio settings as a Unity asset: an optional mixer group, one Cue per
 * sound (intro clip, loop clip and level), a master trim and a 3D distance range. Events maps each
 * sequence phase to the ordered cues to play for it. Each cue is tagged with a name, whether it
 * sounds at the seat, and whether only its tail plays. Friction and AxisMotor are reused by both
 * Aiming and Returning, and Ready and Resetting return the same stop pair.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace GroznyjGrad
{
    public sealed class GroznyjGradCatapultAudioProfile : ScriptableObject
    {
        [Tooltip("Optional mixer routing. When unassigned, use H3VR's master mixer if present.")]
        public AudioMixerGroup Output;

        /// <summary>
        /// Every cue starts as its own instance, so a new asset never holds a null Cue, and Events
        /// passes these same instances on.
        /// </summary>
        public Cue Hop = new Cue();
        public Cue Latch = new Cue();
        public Cue Friction = new Cue();
        public Cue AxisMotor = new Cue();
        public Cue MotorEnd = new Cue();
        public Cue AxisStop = new Cue();
        public Cue Launch = new Cue();
        public Cue Winding = new Cue();
        public Cue HookMotor = new Cue();

        [Tooltip("Overall output trim used in the approved audition; individual cue levels remain unchanged.")]
        [Range(0.0f, 1.0f)]
        public float MasterVolume = 0.75f;
        /// <summary>
        /// Plain floats with no Range attribute, so the inspector does not keep MinDistance below
        /// MaxDistance.
        /// </summary>
        public float MinDistance = 3.0f;
        public float MaxDistance = 45.0f;


        [Serializable]
        public sealed class Cue
        {
            public AudioClip Intro;
            [Tooltip("Only the original bank's loop region, without its motor startup.")]
            public AudioClip Loop;
            [Range(0.0f, 1.0f)]
            public float Volume = 0.35f;
        }

        /// <summary>
        /// Immutable pairing of a cue with how it is played; the constructor sets the readonly
        /// fields once.
        /// </summary>
        public sealed class Event
        {
            public readonly string Name;
            public readonly Cue Sound;
            public readonly bool AtSeat;
            public readonly bool TailOnly;

            public Event(string name, Cue sound, bool atSeat, bool tailOnly)
            {
                Name = name;
                Sound = sound;
                AtSeat = atSeat;
                TailOnly = tailOnly;
            }
        }

        /// <summary>
        /// Builds a new array on every call, so callers may keep or change it. Phases not listed
        /// give an empty array rather than null. For example, Returning yields four events in
        /// order, and its final axisMotor is the only event anywhere with TailOnly set.
        /// </summary>
        public Event[] Events(GroznyjGradCatapult.SequencePhase phase)
        {
            switch (phase)
            {
                case GroznyjGradCatapult.SequencePhase.Boarding:
                    return new[] { new Event("hop", Hop, true, false) };
                case GroznyjGradCatapult.SequencePhase.Aiming:
                    return new[]
                    {
                        new Event("latch", Latch, true, false),
                        new Event("friction", Friction, false, false),
                        new Event("axisMotor", AxisMotor, false, false)
                    };
                case GroznyjGradCatapult.SequencePhase.Ready:
                case GroznyjGradCatapult.SequencePhase.Resetting:
                    return new[]
                    {
                        new Event("motorEnd", MotorEnd, false, false),
                        new Event("axisStop", AxisStop, false, false)
                    };
                case GroznyjGradCatapult.SequencePhase.Firing:
                    return new[] { new Event("launch", Launch, true, false) };
                case GroznyjGradCatapult.SequencePhase.Returning:
                    return new[]
                    {
                        new Event("winding", Winding, true, false),
                        new Event("hookMotor", HookMotor, true, false),
                        new Event("friction", Friction, false, false),
                        new Event("axisMotor", AxisMotor, false, true)
                    };
                default:
                    return new Event[0];
            }
        }
    }
}
