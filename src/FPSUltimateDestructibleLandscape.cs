/*
 * Ties a marching-cubes mesh generator and a landscape deformer into one component that builds the
 * terrain, digs and fills it, and saves the list of deform operations. On Start, saved operations
 * are loaded into the deformer first (from the destruction store under SaveId, or else from the
 * Saved Digging asset), so the first generated mesh already shows them. Dig, Fill and DigAlongRay
 * all go through ApplyOperation to the deformer. The deformer's Changed event marks the save as
 * dirty, and Update writes it once autoSaveDelay seconds of unscaled time pass with no new change.
 * OnDisable and OnApplicationQuit write any pending save.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltimateDestructibleLandscape
{
    /// <summary>
    /// "[FPS] Ultimate Destructible Landscape" — the single component you attach to a GameObject.
    ///
    /// Attaching this requires the marching-cubes mesh generator and the destruction system, and
    /// on Reset adds a noise density source and a colour ramp when they are missing.
    ///
    /// Save &amp; Load
    /// -----------
    /// • <b>Save Landscape Destruction</b> — remembers the holes the player digs and restores
    ///   them next run, under <see cref="SaveId"/>.
    /// • <b>Saved Digging</b> — optional project asset whose digging is applied on Start when
    ///   no saved destruction is found.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(MarchingCubesMeshGenerator))]
    [RequireComponent(typeof(LandscapeDeformer))]
    [AddComponentMenu("Ultimate Destructible Landscape/[FPS] Ultimate Destructible Landscape")]
    public sealed class FPSUltimateDestructibleLandscape : MonoBehaviour
    {
        public const string DisplayName = "[FPS] Ultimate Destructible Landscape";

        // ------------------------------------------------------------------
        // Save & load
        // ------------------------------------------------------------------
        [Tooltip("Build the terrain automatically the moment Play starts.\n" +
                 "ON: the landscape is there as soon as the scene runs.\n" +
                 "OFF: nothing appears until your code calls GenerateLandscape() (e.g. after a loading screen).")]
        [SerializeField] private bool generateOnStart = true;

        [Tooltip("Editor only. Rebuild the terrain instantly whenever you change a setting here, so you see the result live.\n" +
                 "ON: instant preview (best for tweaking).\n" +
                 "OFF: nothing rebuilds until you press Generate Landscape (use this if rebuilds feel slow on a very large volume).")]
        [SerializeField] private bool autoRemakeAfterEdit = true;

        /// <summary>
        /// This toggle gates the restore in Start, the timed autosave in Update and the flush on
        /// disable or quit, but not the public SaveDestruction, LoadDestruction or ClearDestruction
        /// calls.
        /// </summary>
        [Tooltip("Remember the holes the player digs and restore them next time.\n" +
                 "ON: digging is baked into the mesh and saved, so the world keeps its damage.\n" +
                 "OFF: every run starts from the pristine terrain.\n" +
                 "Note: edits made during Play reappear the NEXT time you press Play — the editor always reverts Play-mode scene changes, which is normal Unity behaviour.")]
        [SerializeField] private bool saveLandscapeDestruction = true;

        /// <summary>
        /// Read only in Start, and only when the store has no entry for SaveId and the asset holds
        /// at least one operation.
        /// </summary>
        [Tooltip("Project asset that stores the digging done in Play so it is baked into the " +
                 "mesh and visible in the editor after you stop the game. Created automatically " +
                 "(named after the scene) on the first save. Drag in your own asset to share " +
                 "digging between landscapes.")]
        [SerializeField] private LandscapeDigInfo savedDigging = null;

        /// <summary>
        /// Measured in unscaled time from the last deformer change, and each change restarts the
        /// wait. With 1.5 and a dig at t = 10.0, the save happens on the first Update at or after t
        /// = 11.5. With 0, it happens on the next Update after the change.
        /// </summary>
        [Tooltip("How long to wait after the last dig before auto-saving, in seconds.\n" +
                 "Higher = fewer disk writes, but more recent digging could be lost on a crash.\n" +
                 "Lower = saves almost immediately, at the cost of more frequent writes.")]
        [SerializeField, Min(0f)] private float autoSaveDelay = 1.5f;

        // ------------------------------------------------------------------
        // Dig parameters
        // ------------------------------------------------------------------
        [Tooltip("Size of the hole a Dig()/Fill() makes when no radius is given, in world metres.\n" +
                 "Higher = bigger scoops removed/added at once.\n" +
                 "Lower = small, precise edits.")]
        [SerializeField, Min(0.05f)] private float defaultRadius = 2f;

        /// <summary>
        /// Strength, blend margin, noise amplitude and noise scale apply to every Dig and Fill made
        /// through this component, and only the radius can be set per call.
        /// </summary>
        [Tooltip("How much terrain a single dig removes or adds (0 to 1).\n" +
                 "1 = full effect in one click.\n" +
                 "Lower = gentle edits that need several passes to break all the way through.")]
        [SerializeField, Range(0f, 1f)] private float defaultStrength = 1f;

        [Tooltip("Width of the soft, feathered edge around a dig, in world metres.\n" +
                 "Higher = smoother, rounded rims that blend into the ground.\n" +
                 "Lower = sharper, crisper edges (too low can look blocky).")]
        [SerializeField, Min(0.01f)] private float defaultBlendMargin = 0.6f;

        [Tooltip("How much the dig edge wobbles, for natural rocky walls instead of a clean sphere (world metres).\n" +
                 "Higher = rougher, more irregular holes.\n" +
                 "0 = a perfectly smooth spherical scoop.")]
        [SerializeField, Min(0f)] private float defaultNoiseAmplitude = 0.4f;

        [Tooltip("Size of the wobble pattern on a dig edge, in world metres.\n" +
                 "Higher = long, gentle undulations.\n" +
                 "Lower = small, busy, jagged detail.")]
        [SerializeField, Min(0.1f)] private float defaultNoiseScale = 2f;

        /// <summary>
        /// A value that is empty or only whitespace falls back to the scene and object name, as
        /// worked out in SaveId.
        /// </summary>
        [Tooltip("Name of the save file (standalone builds). Leave empty to build one automatically from the scene and object name. Set a fixed value if you want several objects to share one save.")]
        [SerializeField] private string saveId = "";

        /// <summary>
        /// Both references are filled lazily by the MeshGenerator and Deformer properties, or at
        /// once by EnsureEngineComponents.
        /// </summary>
        private MarchingCubesMeshGenerator _meshGenerator;
        private LandscapeDeformer _deformer;
        /// <summary>
        /// Set by OnDeformerChanged and cleared by SaveDestruction and ClearDestruction.
        /// </summary>
        private bool _saveDirty;
        private float _lastChangeTime;

        /// <summary>
        /// Raised after every GenerateLandscape call, including the one from Start and the one from
        /// a successful LoadDestruction.
        /// </summary>
        public event System.Action Generated;
        /// <summary>
        /// Raised only through ApplyOperation, so operations loaded with LoadOperations during a
        /// restore do not fire it.
        /// </summary>
        public event System.Action<LandscapeDeformOperation> Deformed;

        /// <summary>The mesh generator this component owns (marching-cubes mesh).</summary>
        public MarchingCubesMeshGenerator MeshGenerator
        {
            get
            {
                // Uses Unity's overloaded equality, so a destroyed component also counts as null
                // and is looked up again.
                if (_meshGenerator == null)
                {
                    _meshGenerator = GetComponent<MarchingCubesMeshGenerator>();
                }
                return _meshGenerator;
            }
        }

        /// <summary>The destruction engine this component owns.</summary>
        public LandscapeDeformer Deformer
        {
            get
            {
                if (_deformer == null)
                {
                    _deformer = GetComponent<LandscapeDeformer>();
                }
                return _deformer;
            }
        }

        public LandscapeColorRamp ColorRamp
        {
            // Not cached, so each read runs a GetComponent lookup and returns null if the ramp has
            // been removed.
            get { return GetComponent<LandscapeColorRamp>(); }
        }

        public bool SaveLandscapeDestruction
        {
            get { return saveLandscapeDestruction; }
            set { saveLandscapeDestruction = value; }
        }

        /// <summary>Project asset holding baked digging (applied on Start when no saved destruction is found).</summary>
        public LandscapeDigInfo SavedDigging
        {
            get { return savedDigging; }
            set { savedDigging = value; }
        }

        public float DefaultRadius
        {
            get { return defaultRadius; }
            // Matches the field's Min attribute, so setting 0 stores 0.05.
            set { defaultRadius = Mathf.Max(0.05f, value); }
        }

        public bool AutoRemakeAfterEdit
        {
            get { return autoRemakeAfterEdit; }
            set { autoRemakeAfterEdit = value; }
        }

        public string SaveId
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(saveId))
                {
                    return saveId;
                }
                // With scene "Level1" and object "Terrain" this gives "Level1_Terrain". Renaming
                // either one points at a different save, and two objects with the same name in one
                // scene share a save.
                return gameObject.scene.name + "_" + gameObject.name;
            }
        }

        /// <summary>
        /// Unity calls this in the editor when the component is added or reset, so the density
        /// source and colour ramp get created only at that point.
        /// </summary>
        private void Reset()
        {
            EnsureEngineComponents();
            HideEngineComponents();
        }

        /// <summary>
        /// Hide flags are set again after Inspector edits and reloads, so components added after
        /// Reset are hidden too.
        /// </summary>
        private void OnValidate()
        {
            HideEngineComponents();
        }

        private void Awake()
        {
            HideEngineComponents();
        }

        /// <summary>
        /// Hides the engine components on this object (mesh generator, deformer, density
        /// generator and colour ramp) from the Inspector.
        /// </summary>
        public void HideEngineComponents()
        {
            HideComponent(GetComponent<MarchingCubesMeshGenerator>());
            HideComponent(GetComponent<LandscapeDeformer>());
            HideComponent(GetComponent<DensityGenerator>());
            HideComponent(GetComponent<LandscapeColorRamp>());
        }

        private static void HideComponent(Component component)
        {
            if (component != null)
            {
                component.hideFlags |= HideFlags.HideInInspector;
            }
        }

        private void Start()
        {
            WebGlLandscapeSupport.LogStartupDiagnostics(this);

            if (Application.isPlaying)
            {
                _lastChangeTime = Time.unscaledTime; // don't immediately autosave start-up deform blobs
            }

            // Loading comes before generation so the first mesh already includes the loaded
            // operations. If generateOnStart is off, the operations wait in the deformer until
            // GenerateLandscape is called.
            if (saveLandscapeDestruction)
            {
                RestoreSavedDestruction();
            }

            if (generateOnStart)
            {
                GenerateLandscape();
            }
        }

        private void RestoreSavedDestruction()
        {
            // A successful load from the store wins even if its list is empty, and in that case
            // the Saved Digging asset is ignored.
            if (LandscapeDestructionStore.TryLoad(SaveId, out List<LandscapeDeformOperation> operations))
            {
                Deformer.LoadOperations(operations);
            }
            else if (savedDigging != null && savedDigging.Count > 0)
            {
                Deformer.LoadOperations(savedDigging.operations);
            }
        }

        private void OnEnable()
        {
            // Subscribing here and unsubscribing in OnDisable keeps exactly one handler attached
            // for each enabled period.
            Deformer.Changed += OnDeformerChanged;
        }

        private void OnDisable()
        {
            Deformer.Changed -= OnDeformerChanged;
            // Writes a pending save only in Play mode, not for editor-time disables.
            if (Application.isPlaying)
            {
                FlushSaveIfNeeded();
            }
        }

        private void OnApplicationQuit()
        {
            // SaveDestruction clears the dirty flag, so if OnDisable runs after this, it finds
            // nothing left to write.
            FlushSaveIfNeeded();
        }

        private void Update()
        {
            // While the toggle is off, the dirty flag stays set, so switching it back on leads to
            // a save once the delay has passed.
            if (!_saveDirty || !saveLandscapeDestruction)
            {
                return;
            }
            if (Time.unscaledTime - _lastChangeTime >= autoSaveDelay)
            {
                SaveDestruction();
            }
        }

        /// <summary>Generate (or re-generate) the destructible landscape.</summary>
        public void GenerateLandscape()
        {
            MeshGenerator.Generate();
            Generated?.Invoke();
        }

        /// <summary>Dig a hole (cave) at the given world position using the default radius.</summary>
        public LandscapeDeformOperation Dig(Vector3 worldPosition)
        {
            return Dig(worldPosition, defaultRadius);
        }

        /// <summary>Dig a hole (cave) at the given world position with an explicit radius (metres).</summary>
        public LandscapeDeformOperation Dig(Vector3 worldPosition, float radius)
        {
            LandscapeDeformOperation op = LandscapeDeformOperation.Carve(worldPosition, radius, defaultStrength, defaultBlendMargin, defaultNoiseAmplitude, defaultNoiseScale);
            ApplyOperation(op);
            return op;
        }

        /// <summary>Fill (add) terrain back at the given world position using the default radius.</summary>
        public LandscapeDeformOperation Fill(Vector3 worldPosition)
        {
            return Fill(worldPosition, defaultRadius);
        }

        /// <summary>Fill (add) terrain back at the given world position with an explicit radius (metres).</summary>
        public LandscapeDeformOperation Fill(Vector3 worldPosition, float radius)
        {
            LandscapeDeformOperation op = LandscapeDeformOperation.Fill(worldPosition, radius, defaultStrength, defaultBlendMargin, defaultNoiseAmplitude, defaultNoiseScale);
            ApplyOperation(op);
            return op;
        }

        /// <summary>
        /// Cast a ray against the scene colliders and dig a hole where it hits — handy for
        /// first-person shooting/digging. Returns true if the ray struck something.
        /// </summary>
        public bool DigAlongRay(Ray ray, float maxDistance, float radius, LayerMask layerMask, out RaycastHit hit)
        {
            // Trigger colliders are skipped. The hit output is filled by the raycast whether or
            // not anything is struck.
            if (Physics.Raycast(ray, out hit, maxDistance, layerMask, QueryTriggerInteraction.Ignore))
            {
                // A negative radius picks the default radius, while zero or a positive value is
                // passed on unchanged.
                Dig(hit.point, radius < 0f ? defaultRadius : radius);
                return true;
            }
            return false;
        }

        public void ApplyOperation(LandscapeDeformOperation op)
        {
            // The operation goes to the deformer before listeners are told about it, so Deformed
            // handlers see it already recorded.
            Deformer.AddOperation(op);
            Deformed?.Invoke(op);
        }

        // ------------------------------------------------------------------
        // Save Landscape Destruction (stored under SaveId)
        // ------------------------------------------------------------------
        public void SaveDestruction()
        {
            // Writes the whole operation list the deformer currently holds, not just the
            // operations added since the last save.
            LandscapeDestructionStore.Save(SaveId, Deformer.Operations);
            _saveDirty = false;
        }

        /// <summary>Loads and applies destruction saved with the current <see cref="SaveId"/>. Returns false if none found.</summary>
        public bool LoadDestruction()
        {
            // On failure the deformer's current operations are left untouched and no regeneration
            // happens.
            if (!LandscapeDestructionStore.TryLoad(SaveId, out List<LandscapeDeformOperation> operations))
            {
                return false;
            }

            Deformer.LoadOperations(operations);
            // Regenerates right away, unlike the Start restore, which depends on generateOnStart.
            GenerateLandscape();
            return true;
        }

        public void ClearDestruction()
        {
            // The mesh is not rebuilt here, so call GenerateLandscape afterwards to show the
            // pristine terrain.
            Deformer.ClearOperations();
            LandscapeDestructionStore.Delete(SaveId);
            // Reset last, so that if clearing raises Changed, the resulting dirty flag does not
            // autosave an empty list after the file was deleted.
            _saveDirty = false;
        }

        // ------------------------------------------------------------------

        private void OnDeformerChanged()
        {
            // Each change moves the autosave deadline forward, so continuous digging postpones the
            // write until digging pauses.
            _lastChangeTime = Time.unscaledTime;
            _saveDirty = true;
        }

        private void FlushSaveIfNeeded()
        {
            if (saveLandscapeDestruction && _saveDirty)
            {
                SaveDestruction();
            }
        }

        private void EnsureEngineComponents()
        {
            // Relies on RequireComponent having already added the generator and deformer, since
            // _meshGenerator is used just below.
            _meshGenerator = GetComponent<MarchingCubesMeshGenerator>();
            _deformer = GetComponent<LandscapeDeformer>();
            // A new noise source is linked to the mesh generator only when it is created here, and
            // an existing DensityGenerator is left as it is.
            if (GetComponent<DensityGenerator>() == null)
            {
                NoiseDensityGenerator generator = gameObject.AddComponent<NoiseDensityGenerator>();
                _meshGenerator.SetDensityGenerator(generator);
            }
            if (GetComponent<LandscapeColorRamp>() == null)
            {
                gameObject.AddComponent<LandscapeColorRamp>();
            }
        }
    }
}
