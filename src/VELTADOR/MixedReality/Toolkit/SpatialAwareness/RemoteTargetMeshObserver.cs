/*
 * Receives meshes sent over TCP_connection and publishes them as spatial-awareness meshes in the
 * editor. ReadProfile sets the shared connection's role and address from the profile, and
 * Initialize subscribes ReceiveMeshes to the mesh handler. Each received mesh is either added or
 * replaces the mesh with the same id, and raises the matching spatial-awareness event.
 */
using DesignPatterns;
using System;
using Microsoft.MixedReality.Toolkit;
using Microsoft.MixedReality.Toolkit.SpatialAwareness;
using Microsoft.MixedReality.Toolkit.Utilities;
using Microsoft.MixedReality.Toolkit.Windows.Utilities;
using VELTADOR.MixedReality.Toolkit.Networking;
using UnityEngine;

namespace VELTADOR.MixedReality.Toolkit.SpatialAwareness
{
    /// <summary>
    /// Default implementation of the IMixedRealitySpatialAwarenessMeshObserver interface
    /// <remarks>
    ///     <para>
    ///     Provides access to the spatial awareness data for devices that represents hololens data.
    ///     </para>
    /// </remarks>
    /// </summary>
    [MixedRealityDataProvider(
        typeof(IMixedRealitySpatialAwarenessSystem),
        SupportedPlatforms.WindowsEditor | SupportedPlatforms.MacEditor | SupportedPlatforms.LinuxEditor, // Editors only
        "Remote Target Mesh Observer",
        "RemoteTargetMeshObserver/Profiles/DefaultObjectMeshObserverProfile.asset",
        "VELTADOR.Providers")]
    public class RemoteTargetMeshObserver : BaseSpatialMeshObserver, IMixedRealityCapabilityCheck
    {
        private TCP_connection connection;
        /// <summary>
        /// Copy of the profile's role flag, also written to TCP_connection.Source.
        /// </summary>
        protected bool Source;

        [Obsolete("This constructor is obsolete (registrar parameter is no longer required) and will be removed in a future version of the Microsoft Mixed Reality Toolkit.")]
        public RemoteTargetMeshObserver(IMixedRealityServiceRegistrar registrar, IMixedRealitySpatialAwarenessSystem spatialAwarenessSystem, string name = null, uint priority = DefaultPriority, BaseMixedRealityProfile profile = null) : this(spatialAwarenessSystem, name, priority, profile)
        {
            Registrar = registrar;
        }

        public RemoteTargetMeshObserver(IMixedRealitySpatialAwarenessSystem spatialAwarenessSystem, string name = null, uint priority = DefaultPriority, BaseMixedRealityProfile profile = null) : base(spatialAwarenessSystem, name, priority, profile)
        {
        }

        /// <inheritdoc />
        public override void Initialize()
        {
            base.Initialize();
            // Callbacks arrive from TCP_connection.Update on the main thread, so ReceiveMeshes can
            // create GameObjects.
            TCP_connection.NetworkDataHandlers.SubscribeToMeshHandler(ReceiveMeshes);
        }
        /// <inheritdoc />
        protected override void ReadProfile()
        {
            base.ReadProfile();

            // The cast throws InvalidCastException if the assigned profile is not a
            // RemoteMeshObserverProfile.
            var profile = (RemoteMeshObserverProfile)ConfigurationProfile;

            connection = Singleton<TCP_connection>.Instance;

            Source = profile.Source;
            // Source is static and read by every port when Connect calls Init, so it has to be set
            // before then.
            TCP_connection.Source = Source;
            connection.IP = profile.IP;
        }

        public bool CheckCapability(MixedRealityCapability capability)
        {
            // Reports support for spatial meshes only; every other capability returns false.
            return capability == MixedRealityCapability.SpatialAwarenessMesh;
        }

        /// <summary>
        /// Each call builds a new mesh object; an id already in meshes is replaced, not merged.
        /// </summary>
        void ReceiveMeshes(Mesh mesh, int Id) 
        {
            var observedMesh = SpatialAwarenessMeshObject.Create(
                            mesh,
                            MeshPhysicsLayer,
                            $"Remote Spatial Mesh {Id}",
                            Id,
                            ObservedObjectParent);

            // Parents the object under ObservedObjectParent while keeping its local transform, or
            // places it at the scene root when there is no parent.
            observedMesh.Filter.gameObject.transform.SetParent(ObservedObjectParent != null ? ObservedObjectParent.transform : null, false);

            bool replaced = meshes.ContainsKey(Id);

            if (replaced)
            {
                // Destroys the previous GameObject so a resent id leaves one object. For example,
                // a second mesh with id 7 removes the first one's object and raises OnMeshUpdated
                // instead of OnMeshAdded.
                UnityEngine.Object.Destroy(meshes[Id].Filter.gameObject);
                meshes[Id] = observedMesh;
                // meshEventData is reused for every event, so it is reinitialized before each
                // HandleEvent call.
                meshEventData.Initialize(this, Id, observedMesh);
                SpatialAwarenessSystem?.HandleEvent(meshEventData, OnMeshUpdated);
            }
            else
            {
                meshes.Add(Id, observedMesh);
                meshEventData.Initialize(this, Id, observedMesh);
                SpatialAwarenessSystem?.HandleEvent(meshEventData, OnMeshAdded);
            }
        }
    }
}
