// Stand-in for the Mixed Reality Toolkit (MRTK), which cannot be had here: the members that the project's
// observers use, a plain spatial awareness system that passes mesh events on to its handlers, and nothing more.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Microsoft.MixedReality.Toolkit
{
    using Microsoft.MixedReality.Toolkit.Utilities;

    public interface IMixedRealityServiceRegistrar { }

    public class BaseMixedRealityProfile : ScriptableObject { }

    public enum MixedRealityCapability { SpatialAwarenessMesh }

    public interface IMixedRealityCapabilityCheck
    {
        bool CheckCapability(MixedRealityCapability capability);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class MixedRealityDataProviderAttribute : Attribute
    {
        public MixedRealityDataProviderAttribute(Type serviceInterfaceType, SupportedPlatforms runtimePlatforms, string name, string profilePath, string packageFolder) { }
    }
}

namespace Microsoft.MixedReality.Toolkit.Utilities
{
    [Flags]
    public enum SupportedPlatforms
    {
        WindowsUniversal = 1,
        WindowsEditor = 2,
        MacEditor = 4,
        LinuxEditor = 8
    }
}

namespace Microsoft.MixedReality.Toolkit.Windows.Utilities
{
    public static class WindowsApiChecker
    {
        // There is no Windows Runtime here, so none of its methods is available.
        public static bool IsMethodAvailable(string namespaceName, string typeName, string methodName)
        {
            return false;
        }
    }
}

namespace Microsoft.MixedReality.Toolkit.SpatialAwareness
{
    public enum SpatialAwarenessMeshLevelOfDetail { Coarse, Medium, Fine, Unlimited }

    public class MixedRealitySpatialAwarenessMeshObserverProfile : BaseMixedRealityProfile { }

    public class SpatialAwarenessMeshObject
    {
        public int Id { get; private set; }
        public MeshFilter Filter { get; private set; }

        /// <summary>
        /// The layer argument is ignored here and only a MeshFilter is added, while MRTK's Create
        /// also sets the object's layer and gives it a MeshRenderer and a MeshCollider.
        /// </summary>
        public static SpatialAwarenessMeshObject Create(Mesh mesh, int layer, string name, int meshId, GameObject meshParent = null)
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(meshParent?.transform, false);
            var filter = gameObject.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            return new SpatialAwarenessMeshObject { Id = meshId, Filter = filter };
        }
    }

    public class MixedRealitySpatialAwarenessEventData
    {
        public int Id { get; private set; }
        public SpatialAwarenessMeshObject SpatialObject { get; private set; }

        /// <summary>
        /// The observer argument is ignored in this stub, while MRTK's event data keeps the
        /// observer as the source of the event.
        /// </summary>
        public void Initialize(BaseSpatialMeshObserver observer, int id, SpatialAwarenessMeshObject spatialObject)
        {
            Id = id;
            SpatialObject = spatialObject;
        }
    }

    public interface IMixedRealitySpatialAwarenessObservationHandler
    {
        void OnObservationAdded(MixedRealitySpatialAwarenessEventData eventData);
        void OnObservationUpdated(MixedRealitySpatialAwarenessEventData eventData);
    }

    public interface IMixedRealitySpatialAwarenessSystem
    {
        void HandleEvent(MixedRealitySpatialAwarenessEventData eventData, Action<IMixedRealitySpatialAwarenessObservationHandler, MixedRealitySpatialAwarenessEventData> eventFunction);
    }

    public class MixedRealitySpatialAwarenessSystem : IMixedRealitySpatialAwarenessSystem
    {
        private readonly List<IMixedRealitySpatialAwarenessObservationHandler> handlers = new List<IMixedRealitySpatialAwarenessObservationHandler>();

        public void Register(IMixedRealitySpatialAwarenessObservationHandler handler)
        {
            handlers.Add(handler);
        }

        public void HandleEvent(MixedRealitySpatialAwarenessEventData eventData, Action<IMixedRealitySpatialAwarenessObservationHandler, MixedRealitySpatialAwarenessEventData> eventFunction)
        {
            foreach (var handler in handlers)
            {
                eventFunction(handler, eventData);
            }
        }
    }

    public abstract class BaseSpatialMeshObserver
    {
        public const uint DefaultPriority = 10;

        protected static readonly Action<IMixedRealitySpatialAwarenessObservationHandler, MixedRealitySpatialAwarenessEventData> OnMeshAdded = (handler, eventData) => handler.OnObservationAdded(eventData);
        protected static readonly Action<IMixedRealitySpatialAwarenessObservationHandler, MixedRealitySpatialAwarenessEventData> OnMeshUpdated = (handler, eventData) => handler.OnObservationUpdated(eventData);

        protected readonly Dictionary<int, SpatialAwarenessMeshObject> meshes = new Dictionary<int, SpatialAwarenessMeshObject>();
        protected readonly MixedRealitySpatialAwarenessEventData meshEventData = new MixedRealitySpatialAwarenessEventData();

        /// <summary>
        /// The priority argument is dropped here, while MRTK's services keep it as their Priority.
        /// </summary>
        protected BaseSpatialMeshObserver(IMixedRealitySpatialAwarenessSystem spatialAwarenessSystem, string name, uint priority, BaseMixedRealityProfile profile)
        {
            SpatialAwarenessSystem = spatialAwarenessSystem;
            ConfigurationProfile = profile;
            ObservedObjectParent = new GameObject(name);
        }

        public IMixedRealityServiceRegistrar Registrar { get; protected set; }
        public IMixedRealitySpatialAwarenessSystem SpatialAwarenessSystem { get; }
        public BaseMixedRealityProfile ConfigurationProfile { get; }
        public GameObject ObservedObjectParent { get; }
        public int MeshPhysicsLayer { get; } = 31;
        public bool IsRunning { get; private set; }

        public virtual void Initialize()
        {
            ReadProfile();
            CreateObserver();
        }

        protected virtual void ReadProfile() { }

        protected virtual void CreateObserver() { }

        protected virtual void CleanupObserver() { }

        protected virtual int LookupTriangleDensity(SpatialAwarenessMeshLevelOfDetail levelOfDetail)
        {
            return 0;
        }

        public virtual void Resume()
        {
            IsRunning = true;
        }

        public virtual void Suspend()
        {
            IsRunning = false;
        }
    }
}
