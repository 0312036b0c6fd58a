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
    /// Profile settings for the Remote Source and Remote Target Spatial Awareness Mesh Observers.
    /// </summary>
    [CreateAssetMenu(menuName = "VELTADOR/Profiles/Remote Mesh Observer Profile", fileName = "RemoteMeshObserverProfile", order = 1)]
    public class RemoteMeshObserverProfile : MixedRealitySpatialAwarenessMeshObserverProfile
    {
        [SerializeField]
        [Tooltip("IP address of the server")]
        private string iP = string.Empty;

        [SerializeField]
        [Tooltip("If the device is the source")]
        private bool source = false;



        /// <summary>
        /// These read-only values come from the profile asset set in the inspector.
        /// </summary>
        public string IP => iP;
        public bool Source => source;
    }

    /// <summary>
    /// Default implementation of the IMixedRealitySpatialAwarenessMeshObserver interface
    /// <remarks>
    ///     <para>
    ///     Provides access to the spatial awareness data for devices that does not support Microsoft's HoloLens API.
    ///     </para>
    /// </remarks>
    /// </summary>
    [MixedRealityDataProvider(
        typeof(IMixedRealitySpatialAwarenessSystem),
        SupportedPlatforms.WindowsUniversal,
        "Remote Source Mesh Observer",
        "RemoteSourceMeshObserver/Profiles/DefaultObjectMeshObserverProfile.asset",
        "VELTADOR.Providers")]
    public class RemoteSourceMeshObserver : BaseSpatialMeshObserver, IMixedRealityCapabilityCheck
    {

        private TCP_connection connection;

        [Obsolete("This constructor is obsolete (registrar parameter is no longer required) and will be removed in a future version of the Microsoft Mixed Reality Toolkit.")]
        public RemoteSourceMeshObserver(IMixedRealityServiceRegistrar registrar, IMixedRealitySpatialAwarenessSystem spatialAwarenessSystem, string name = null, uint priority = DefaultPriority, BaseMixedRealityProfile profile = null) : this(spatialAwarenessSystem, name, priority, profile)
        {
            Registrar = registrar;
        }

        public RemoteSourceMeshObserver(IMixedRealitySpatialAwarenessSystem spatialAwarenessSystem, string name = null, uint priority = DefaultPriority, BaseMixedRealityProfile profile = null) : base(spatialAwarenessSystem, name, priority, profile)
        {
        }


        /// <summary>
        /// Called after the observer has been built to perform any initialization prior to starting the observer.
        /// </summary>
        protected override void ReadProfile()
        {
            base.ReadProfile();

            // Accessing Instance creates a TCP_connection GameObject if none exists yet.
            connection = Singleton<TCP_connection>.Instance;

            // The configured profile must be a RemoteMeshObserverProfile, or this cast throws.
            var profile = (RemoteMeshObserverProfile)ConfigurationProfile;
            // Source is set before IP because the IP setter checks it to decide whether to log and
            // update the UI.
            TCP_connection.Source = profile.Source;
            connection.IP = profile.IP;
        }

        /// <summary>
        /// Called when the data provider should create its observer.
        /// </summary>
        protected override void CreateObserver()
        {
            if (SpatialAwarenessSystem == null)
            {
                return;
            }

        }

        /// <summary>
        /// Called when the data provider should remove its observer.
        /// </summary>
        protected override void CleanupObserver()
        {
            if (IsRunning)
            {
                Suspend();
            }
        }


        /// <summary>
        /// Lookup the triangle density (triangles per cubic meter) to generate for the specified level of detail (LOD).
        /// </summary>
        protected override int LookupTriangleDensity(SpatialAwarenessMeshLevelOfDetail levelOfDetail)
        {
            // Values are triangles per cubic meter. Fine and Unlimited share 2000, and unknown
            // levels log a warning and use Coarse.
            switch (levelOfDetail)
            {
                case SpatialAwarenessMeshLevelOfDetail.Coarse:
                    return 0;
                case SpatialAwarenessMeshLevelOfDetail.Medium:
                    return 400;
                case SpatialAwarenessMeshLevelOfDetail.Fine:
                case SpatialAwarenessMeshLevelOfDetail.Unlimited:
                    return 2000;
                default:
                    Debug.LogWarning($"There is no triangle density lookup for {levelOfDetail}, defaulting to {SpatialAwarenessMeshLevelOfDetail.Coarse}");
                    goto case SpatialAwarenessMeshLevelOfDetail.Coarse;
            }
        }


        public bool CheckCapability(MixedRealityCapability capability)
        {
            var isWin11 = WindowsApiChecker.IsMethodAvailable("Windows.Perception.Spatial.Surfaces", "SpatialSurfaceObserver", "IsSupported");

            // No capability is reported, whatever is asked.
            return false;
        }

        public override void Resume()
        {
          
        }

        public override void Suspend()
        {
           
        }
    }
}
