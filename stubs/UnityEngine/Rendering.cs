// Stand-in for the Unity engine's renderers, particles and lights: plain state, nothing is drawn. The stand-in
// game's --draw log reads this state to show what a player would see.
namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class TrailRenderer : Renderer
    {
        public bool emitting { get; set; } = true;
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting,
    }

    public sealed class ParticleSystem : Component
    {
        public bool isEmitting { get; private set; } = true;

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isEmitting = false;
        public void Play(bool withChildren) => isEmitting = true;
    }

    public sealed class Light : Behaviour
    {
    }
}
