// Stand-in for Unity's post-processing stack (UnityEngine.PostProcessing): OnPreRender executes the
// fog and ambient-occlusion command buffers once each, as the game's behaviour does.
using System.Collections.Generic;

namespace UnityEngine.PostProcessing
{
    public class FogModel { }
    public class AmbientOcclusionModel { }

    public sealed class PostProcessingComponentCommandBuffer<T> { }

    public sealed class PostProcessingBehaviour : MonoBehaviour
    {
        readonly PostProcessingComponentCommandBuffer<FogModel> fog = new PostProcessingComponentCommandBuffer<FogModel>();
        readonly PostProcessingComponentCommandBuffer<AmbientOcclusionModel> ambientOcclusion = new PostProcessingComponentCommandBuffer<AmbientOcclusionModel>();

        /// <summary>The command buffers attached to the camera, by model.</summary>
        public HashSet<System.Type> Buffers { get; } = new HashSet<System.Type>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnPreRender()
        {
            TryExecuteCommandBuffer<FogModel>(fog);
            TryExecuteCommandBuffer<AmbientOcclusionModel>(ambientOcclusion);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void TryExecuteCommandBuffer<T>(PostProcessingComponentCommandBuffer<T> component) => Buffers.Add(typeof(T));

        public void RemoveCommandBuffer<T>() => Buffers.Remove(typeof(T));
    }
}
