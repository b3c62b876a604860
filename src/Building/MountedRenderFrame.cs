/*
 * Mirrors the visible parts of a source transform tree under another parent. Mesh, skinned and
 * text renderers are copied onto newly created mirror transforms, and the source renderers are
 * hidden with forceRenderingOff. The constructor creates the root, discovers renderers, and runs
 * one pose and appearance pass. After that, the owner calls SynchronizePose and
 * SynchronizeAppearance repeatedly to copy local poses, materials, property blocks, blend shapes,
 * text and LOD state. Discovery reruns on a jittered timer or when the source hierarchy changes,
 * and pruning removes mirrors whose source was destroyed or moved out of the root. A lifetime
 * component on the root reports disable or destroy, which restores the source renderers and
 * animator culling modes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimRailway.Building
{
    /// <summary>
    /// Owns every mirror object under Root. Dispose or the lifetime callbacks put forceRenderingOff
    /// and animator culling modes back on the sources.
    /// </summary>
    internal sealed class MountedRenderFrame : IDisposable
    {
        /// <summary>
        /// Links a source transform to the mirror transform MapTransform created for it.
        /// SynchronizePose copies the local pose across on each call.
        /// </summary>
        private sealed class PosePair
        {
            internal readonly Transform Source;
            internal readonly Transform Copy;

            internal PosePair(Transform source, Transform copy)
            {
                Source = source;
                Copy = copy;
            }
        }

        /// <summary>
        /// Links one source renderer to its copy. It keeps a cached material list and reusable
        /// property blocks, so each sync can detect changes without allocating.
        /// </summary>
        private sealed class RendererPair
        {
            private readonly Renderer _source;
            private readonly Renderer _copy;
            /// <summary>
            /// Captured when the pair is built, which happens before discovery forces the source
            /// off. It is the value Restore puts back, and it keeps the copy hidden if the source
            /// was already forced off.
            /// </summary>
            private readonly bool _originalForceOff;
            private readonly MeshFilter _sourceFilter;
            private readonly MeshFilter _copyFilter;
            private readonly TextMesh _sourceText;
            private readonly TextMesh _copyText;
            private readonly SkinnedMeshRenderer _sourceSkin;
            private readonly SkinnedMeshRenderer _copySkin;
            /// <summary>
            /// Records whether the previous sync found property blocks on the source. When blocks
            /// disappear, the copy's blocks are cleared once rather than on every call.
            /// </summary>
            private bool _hadBlocks;
            internal Renderer Source { get { return _source; } }

            internal bool IsValid
            {
                get { return _source != null && _copy != null; }
            }
            /// <summary>
            /// _materials is refilled by GetSharedMaterials on each sync; _copiedMaterials is the
            /// list last applied to the copy and is compared against it.
            /// </summary>
            private readonly List<Material> _materials = new List<Material>();
            private readonly List<Material> _copiedMaterials = new List<Material>();
            private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
            private readonly List<MaterialPropertyBlock> _slotBlocks = new List<MaterialPropertyBlock>();

            /// <summary>
            /// Source and copy must be non-null, because the constructor reads
            /// source.forceRenderingOff and copy components. The copy's filter and text are looked
            /// up on the copy's own GameObject.
            /// </summary>
            internal RendererPair(Renderer source, Renderer copy, MeshFilter filter, TextMesh text)
            {
                _source = source;
                _copy = copy;
                _originalForceOff = source.forceRenderingOff;
                _sourceFilter = filter;
                _copyFilter = copy.GetComponent<MeshFilter>();
                _sourceText = text;
                _copyText = copy.GetComponent<TextMesh>();
                _sourceSkin = source as SkinnedMeshRenderer;
                _copySkin = copy as SkinnedMeshRenderer;
            }

            /// <summary>
            /// A destroyed source only disables the copy here; PruneRemovedVisuals removes it
            /// later. The source is forced off again on every call, so anything that turns it back
            /// on is overridden next frame.
            /// </summary>
            internal void Synchronize()
            {
                if (_copy == null) return;
                if (_source == null)
                {
                    _copy.enabled = false;
                    return;
                }
                _copy.enabled = _source.enabled && !_originalForceOff;
                _source.forceRenderingOff = true;
                if (_sourceFilter != null && _copyFilter != null && _copyFilter.sharedMesh != _sourceFilter.sharedMesh) _copyFilter.sharedMesh = _sourceFilter.sharedMesh;
                if (_sourceSkin != null && _copySkin != null)
                {
                    Mesh mesh = _sourceSkin.sharedMesh;
                    if (_copySkin.sharedMesh != mesh) _copySkin.sharedMesh = mesh;
                    // Bounds and every blend shape weight are copied on each call because skinned
                    // weights can animate. A null mesh skips the weight loop.
                    _copySkin.localBounds = _sourceSkin.localBounds;
                    if (mesh != null)
                        for (int blend = 0; blend < mesh.blendShapeCount; blend += 1)
                            _copySkin.SetBlendShapeWeight(blend, _sourceSkin.GetBlendShapeWeight(blend));
                }
                if (_sourceText != null && _copyText != null)
                {
                    // Each text property is compared before assignment, so unchanged values are
                    // not written back every frame.
                    if (_copyText.font != _sourceText.font) _copyText.font = _sourceText.font;
                    if (_copyText.text != _sourceText.text) _copyText.text = _sourceText.text;
                    if (_copyText.fontSize != _sourceText.fontSize) _copyText.fontSize = _sourceText.fontSize;
                    if (_copyText.fontStyle != _sourceText.fontStyle) _copyText.fontStyle = _sourceText.fontStyle;
                    if (_copyText.characterSize != _sourceText.characterSize) _copyText.characterSize = _sourceText.characterSize;
                    if (_copyText.lineSpacing != _sourceText.lineSpacing) _copyText.lineSpacing = _sourceText.lineSpacing;
                    if (_copyText.anchor != _sourceText.anchor) _copyText.anchor = _sourceText.anchor;
                    if (_copyText.alignment != _sourceText.alignment) _copyText.alignment = _sourceText.alignment;
                    if (_copyText.offsetZ != _sourceText.offsetZ) _copyText.offsetZ = _sourceText.offsetZ;
                    if (_copyText.color != _sourceText.color) _copyText.color = _sourceText.color;
                    if (_copyText.richText != _sourceText.richText) _copyText.richText = _sourceText.richText;
                    if (_copyText.tabSize != _sourceText.tabSize) _copyText.tabSize = _sourceText.tabSize;
                }
                // A change means a different slot count or any slot holding a different material
                // reference. For example, [A,B] becoming [A,C] is caught at index 1.
                _source.GetSharedMaterials(_materials);
                bool materialsChanged = _materials.Count != _copiedMaterials.Count;
                for (int material = 0; !materialsChanged && material < _materials.Count; material += 1)
                    materialsChanged = _materials[material] != _copiedMaterials[material];
                if (materialsChanged)
                {
                    // The per-slot blocks of the previously copied slots are cleared before the
                    // new materials are applied, since a slot index may now hold a different
                    // material.
                    if (_hadBlocks)
                        for (int material = 0; material < _copiedMaterials.Count; material += 1)
                            _copy.SetPropertyBlock(null, material);
                    _copy.SetSharedMaterials(_materials);
                    _copiedMaterials.Clear();
                    _copiedMaterials.AddRange(_materials);
                }
                // The renderer-wide block and each per-slot block are copied. An empty block is
                // passed as null, which clears that block on the copy. _slotBlocks grows to the
                // slot count and never shrinks.
                bool hasBlocks = _source.HasPropertyBlock();
                if (hasBlocks)
                {
                    _source.GetPropertyBlock(_block);
                    _copy.SetPropertyBlock(_block.isEmpty ? null : _block);
                    while (_slotBlocks.Count < _materials.Count) _slotBlocks.Add(new MaterialPropertyBlock());
                    for (int material = 0; material < _materials.Count; material += 1)
                    {
                        _source.GetPropertyBlock(_slotBlocks[material], material);
                        _copy.SetPropertyBlock(_slotBlocks[material].isEmpty ? null : _slotBlocks[material], material);
                    }
                }
                else if (_hadBlocks)
                {
                    // Reached only on the first sync after the source loses its blocks. It clears
                    // the renderer-wide block and every slot block on the copy.
                    _copy.SetPropertyBlock(null);
                    for (int material = 0; material < _materials.Count; material += 1) _copy.SetPropertyBlock(null, material);
                }
                _hadBlocks = hasBlocks;
            }

            /// <summary>
            /// Only the source's visibility flag is restored; the copy is left as it is.
            /// </summary>
            internal void Restore()
            {
                if (_source != null) _source.forceRenderingOff = _originalForceOff;
            }

            /// <summary>
            /// Destroys the copy renderer and its TextMesh and MeshFilter components, but not the
            /// mirror GameObject; pose pruning handles that. The copy is disabled first because
            /// Destroy only takes effect at the end of the frame.
            /// </summary>
            internal void RemoveCopy()
            {
                Restore();
                if (_copy != null)
                {
                    _copy.enabled = false;
                    UnityEngine.Object.Destroy(_copy);
                }
                if (_copyText != null) UnityEngine.Object.Destroy(_copyText);
                if (_copyFilter != null) UnityEngine.Object.Destroy(_copyFilter);
            }
        }

        private readonly Transform _sourceRoot;
        /// <summary>
        /// Called with this frame by ParentDestroyed and ParentDisabled so the owner can drop it.
        /// </summary>
        private readonly Action<MountedRenderFrame> _onDestroyed;
        private bool _disposed;
        /// <summary>
        /// Time of the next full rescan, whether or not anything changed.
        /// </summary>
        private float _nextDiscoveryTime;
        /// <summary>
        /// Throttle for rescans triggered by hierarchy changes: at most one every 0.1 s.
        /// </summary>
        private float _nextHierarchyDiscoveryTime;
        /// <summary>
        /// Source hierarchyCount at the last discovery; a different count triggers an early rescan.
        /// </summary>
        private int _hierarchyCount;
        /// <summary>
        /// Set when a pose parent changes or a pose, renderer or LOD is pruned, and cleared after a
        /// rescan.
        /// </summary>
        private bool _hierarchyDirty;
        internal Transform Root { get; }
        internal bool IsValid { get { return !_disposed && Root != null; } }
        internal bool HasRenderers { get { return _entries.Count > 0; } }
        /// <summary>
        /// Maps source transforms to mirror transforms. It is seeded with sourceRoot to Root, which
        /// ends MapTransform's upward recursion.
        /// </summary>
        private readonly Dictionary<Transform, Transform> _transforms = new Dictionary<Transform, Transform>();
        /// <summary>
        /// Maps source renderers to copies. Discovery uses it to skip renderers already copied, and
        /// LOD mirroring uses it to remap renderers.
        /// </summary>
        private readonly Dictionary<Renderer, Renderer> _renderers = new Dictionary<Renderer, Renderer>();
        private readonly List<PosePair> _poses = new List<PosePair>();
        private readonly List<RendererPair> _entries = new List<RendererPair>();
        private readonly List<Renderer> _discovery = new List<Renderer>();
        private readonly List<LODGroup> _lodDiscovery = new List<LODGroup>();
        private readonly Dictionary<LODGroup, LODGroup> _lods = new Dictionary<LODGroup, LODGroup>();
        private readonly List<Animator> _animatorDiscovery = new List<Animator>();
        /// <summary>
        /// Culling mode each animator had when first seen, restored on removal or teardown.
        /// </summary>
        private readonly Dictionary<Animator, AnimatorCullingMode> _animators = new Dictionary<Animator, AnimatorCullingMode>();
        private readonly List<LODGroup> _removedLods = new List<LODGroup>();
        private readonly List<Animator> _removedAnimators = new List<Animator>();
        /// <summary>
        /// Static and shared by all frames, so each renderer type and reason pair is logged only
        /// once.
        /// </summary>
        private static readonly HashSet<string> WarnedFallbacks = new HashSet<string>();
        /// <summary>
        /// Frame of the last prune that removed a renderer or LOD. Discovery waits until a later
        /// frame, after the deferred Destroy calls have run.
        /// </summary>
        private int _removedVisualsFrame = -1;

        /// <summary>
        /// Root gets the requested local pose, and a local scale that makes its world scale match
        /// the source's. For example, source lossy (2,2,2) under parent lossy (4,1,1) gives
        /// (0.5,2,2). The first timed rescan is 0.5 s later. Any exception disposes the frame and
        /// is rethrown.
        /// </summary>
        internal MountedRenderFrame(Transform sourceRoot, Transform parent, Vector3 localPosition, Quaternion localRotation, Action<MountedRenderFrame> onDestroyed)
        {
            _sourceRoot = sourceRoot;
            _onDestroyed = onDestroyed;
            GameObject frameObject = new GameObject("VR_MountedRender_" + sourceRoot.name);
            Root = frameObject.transform;
            Root.SetParent(parent, false);
            Root.localPosition = localPosition;
            Root.localRotation = localRotation;
            Root.localScale = Divide(sourceRoot.lossyScale, parent.lossyScale);
            frameObject.layer = sourceRoot.gameObject.layer;
            frameObject.AddComponent<MountedRenderFrameLifetime>().Frame = this;
            _transforms.Add(sourceRoot, Root);
            _nextDiscoveryTime = Time.unscaledTime + 0.5f;
            try
            {
                DiscoverRenderers();
                SynchronizePose();
                SynchronizeAppearance();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Rescales Root, then copies each mirror's local pose and activeSelf. The parent is
        /// remapped on every call, so reparenting inside the source is mirrored and also marks the
        /// hierarchy dirty. Pairs whose source is gone or outside the root are only deactivated
        /// here; PruneRemovedVisuals destroys them.
        /// </summary>
        internal void SynchronizePose()
        {
            if (!IsValid || _sourceRoot == null) return;
            if (Root.parent != null) Root.localScale = Divide(_sourceRoot.lossyScale, Root.parent.lossyScale);
            for (int index = 0; index < _poses.Count; index += 1)
            {
                PosePair pair = _poses[index];
                if (pair.Source == null || pair.Copy == null || !IsInternal(pair.Source)) { if (pair.Copy != null) pair.Copy.gameObject.SetActive(false); _hierarchyDirty = true; continue; }
                Transform parent = MapTransform(pair.Source.parent);
                if (pair.Copy.parent != parent) { pair.Copy.SetParent(parent, false); _hierarchyDirty = true; }
                pair.Copy.localPosition = pair.Source.localPosition;
                pair.Copy.localRotation = pair.Source.localRotation;
                pair.Copy.localScale = pair.Source.localScale;
                if (pair.Copy.gameObject.activeSelf != pair.Source.gameObject.activeSelf) pair.Copy.gameObject.SetActive(pair.Source.gameObject.activeSelf);
            }
        }

        /// <summary>
        /// Prunes first, possibly rediscovers, then syncs every renderer pair and every LOD group's
        /// enabled flag. A rescan runs when the full timer is due, or when the 0.1 s throttle has
        /// passed and the hierarchy is dirty or its count changed. Either way, it never runs in the
        /// frame of a removal.
        /// </summary>
        internal void SynchronizeAppearance()
        {
            if (!IsValid || _sourceRoot == null) return;
            PruneRemovedVisuals();
            float now = Time.unscaledTime;
            if (Time.frameCount > _removedVisualsFrame && (now >= _nextDiscoveryTime || (now >= _nextHierarchyDiscoveryTime && (_hierarchyDirty || _sourceRoot.hierarchyCount != _hierarchyCount))))
            {
                DiscoverRenderers();
                // The uint cast keeps negative IDs in the range 0–16. This adds 0 to 0.208 s of
                // jitter so frames spread their rescans; ID 40 gives 40 % 17 = 6, so the next
                // rescan is 1.078 s later.
                _nextDiscoveryTime = now + 1f + ((uint)_sourceRoot.GetInstanceID() % 17u) * 0.013f;
                _nextHierarchyDiscoveryTime = now + 0.1f;
                _hierarchyDirty = false;
            }
            foreach (RendererPair pair in _entries) pair.Synchronize();
            foreach (KeyValuePair<LODGroup, LODGroup> pair in _lods)
                if (pair.Key != null && pair.Value != null) pair.Value.enabled = pair.Key.enabled;
        }

        /// <summary>
        /// Runs three passes in order: renderers, then LOD groups, then animators. The LOD pass
        /// comes after the renderer pass so newly copied renderers can be remapped. Rejected
        /// renderers are never added to _renderers, so each rescan checks them again.
        /// </summary>
        private void DiscoverRenderers()
        {
            _sourceRoot.GetComponentsInChildren<Renderer>(true, _discovery);
            foreach (Renderer source in _discovery)
            {
                if (source == null || _renderers.ContainsKey(source)) continue;
                // Any other renderer type keeps drawing from the source itself.
                if (!(source is MeshRenderer) && !(source is SkinnedMeshRenderer))
                {
                    WarnFallback(source, "special-effect renderer retains native rendering");
                    continue;
                }
                MeshFilter filter = source.GetComponent<MeshFilter>();
                TextMesh text = source.GetComponent<TextMesh>();
                if (source is MeshRenderer && filter == null && text == null)
                {
                    WarnFallback(source, "mesh renderer has no reusable MeshFilter/TextMesh");
                    continue;
                }
                SkinnedMeshRenderer sourceSkin = source as SkinnedMeshRenderer;
                Transform[] sourceBones = sourceSkin != null ? sourceSkin.bones : null;
                // Bones can only be remapped inside the mirrored tree. Null bones and a null root
                // bone count as internal and map to null.
                if (sourceSkin != null && (!IsInternal(sourceSkin.rootBone) || !AreInternal(sourceBones)))
                {
                    WarnFallback(source, "skin references bones outside the mounted piece");
                    continue;
                }
                // Creates any missing mirror ancestors, so the copy sits at the matching path
                // under Root.
                Transform copyParent = MapTransform(source.transform);
                Renderer copy;
                if (sourceSkin != null)
                {
                    SkinnedMeshRenderer copySkin = copyParent.gameObject.AddComponent<SkinnedMeshRenderer>();
                    copySkin.sharedMesh = sourceSkin.sharedMesh;
                    Transform[] copyBones = new Transform[sourceBones.Length];
                    for (int bone = 0; bone < sourceBones.Length; bone += 1) copyBones[bone] = sourceBones[bone] != null ? MapTransform(sourceBones[bone]) : null;
                    copySkin.bones = copyBones;
                    copySkin.rootBone = sourceSkin.rootBone != null ? MapTransform(sourceSkin.rootBone) : null;
                    copySkin.quality = sourceSkin.quality;
                    copySkin.updateWhenOffscreen = sourceSkin.updateWhenOffscreen;
                    copySkin.localBounds = sourceSkin.localBounds;
                    copy = copySkin;
                }
                else if (text != null)
                {
                    copyParent.gameObject.AddComponent<TextMesh>();
                    // The copy renderer is the MeshRenderer present on the mirror object after
                    // TextMesh is added.
                    copy = copyParent.GetComponent<MeshRenderer>();
                }
                else
                {
                    MeshFilter copyFilter = copyParent.gameObject.AddComponent<MeshFilter>();
                    copyFilter.sharedMesh = filter.sharedMesh;
                    copy = copyParent.gameObject.AddComponent<MeshRenderer>();
                }
                // The pair is built before forceRenderingOff is set, so it captures the source's
                // earlier visibility state.
                CopyRendererSettings(source, copy);
                RendererPair pair = new RendererPair(source, copy, filter, text);
                _entries.Add(pair);
                _renderers.Add(source, copy);
                source.forceRenderingOff = true;
                // Syncs at once, so the copy has materials and blocks in the same frame it
                // appears.
                pair.Synchronize();
            }
            // Each source LOD group gets one mirror, but its levels are rebuilt on every rescan so
            // newly copied renderers join in. Renderers without a copy are left out of the
            // mirror's levels. GetLODs returns a copy, so rewriting the levels leaves the source
            // group unchanged.
            _sourceRoot.GetComponentsInChildren<LODGroup>(true, _lodDiscovery);
            foreach (LODGroup source in _lodDiscovery)
            {
                if (source == null) continue;
                if (!_lods.TryGetValue(source, out LODGroup mirror) || mirror == null)
                {
                    mirror = MapTransform(source.transform).gameObject.AddComponent<LODGroup>();
                    _lods[source] = mirror;
                }
                LOD[] levels = source.GetLODs();
                for (int level = 0; level < levels.Length; level += 1)
                {
                    List<Renderer> mapped = new List<Renderer>();
                    foreach (Renderer renderer in levels[level].renderers) if (renderer != null && _renderers.TryGetValue(renderer, out Renderer copy)) mapped.Add(copy);
                    levels[level].renderers = mapped.ToArray();
                }
                mirror.SetLODs(levels);
                mirror.localReferencePoint = source.localReferencePoint;
                mirror.size = source.size;
                mirror.fadeMode = source.fadeMode;
                mirror.animateCrossFading = source.animateCrossFading;
                mirror.enabled = source.enabled;
            }
            // Each animator is switched to AlwaysAnimate so it keeps animating while its source
            // renderers are hidden. The original mode is stored only the first time the animator
            // is seen.
            _sourceRoot.GetComponentsInChildren(true, _animatorDiscovery);
            foreach (Animator animator in _animatorDiscovery)
                if (animator != null && !_animators.ContainsKey(animator))
                {
                    _animators.Add(animator, animator.cullingMode);
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                }
            // Snapshot that SynchronizeAppearance compares against to detect structural changes.
            _hierarchyCount = _sourceRoot.hierarchyCount;
        }

        /// <summary>
        /// Each loop runs backwards so RemoveAt does not skip entries. Destroying a pose mirror's
        /// GameObject also destroys its children. LOD keys are gathered first and removed
        /// afterwards because a dictionary cannot change while it is enumerated. Removed animators
        /// get their culling mode back if they still exist.
        /// </summary>
        private void PruneRemovedVisuals()
        {
            for (int index = _entries.Count - 1; index >= 0; index -= 1)
            {
                RendererPair pair = _entries[index];
                if (!pair.IsValid || !IsInternal(pair.Source.transform))
                {
                    pair.RemoveCopy();
                    _renderers.Remove(pair.Source);
                    _entries.RemoveAt(index);
                    _hierarchyDirty = true;
                    _removedVisualsFrame = Time.frameCount;
                }
            }
            for (int index = _poses.Count - 1; index >= 0; index -= 1)
            {
                PosePair pair = _poses[index];
                if (pair.Source == null || pair.Copy == null || !IsInternal(pair.Source)) { if (pair.Copy != null) { pair.Copy.gameObject.SetActive(false); UnityEngine.Object.Destroy(pair.Copy.gameObject); } _transforms.Remove(pair.Source); _poses.RemoveAt(index); }
            }
            _removedLods.Clear();
            foreach (KeyValuePair<LODGroup, LODGroup> pair in _lods)
                if (pair.Key == null || pair.Value == null || !IsInternal(pair.Key.transform)) { if (pair.Value != null) { pair.Value.enabled = false; UnityEngine.Object.Destroy(pair.Value); } _removedLods.Add(pair.Key); _removedVisualsFrame = Time.frameCount; _hierarchyDirty = true; }
            foreach (LODGroup source in _removedLods) _lods.Remove(source);
            _removedAnimators.Clear();
            foreach (KeyValuePair<Animator, AnimatorCullingMode> pair in _animators)
                if (pair.Key == null || !IsInternal(pair.Key.transform)) { if (pair.Key != null) pair.Key.cullingMode = pair.Value; _removedAnimators.Add(pair.Key); }
            foreach (Animator animator in _removedAnimators) _animators.Remove(animator);
        }

        /// <summary>
        /// Walks up the source parents recursively until it reaches a mapped transform, at worst
        /// sourceRoot. Each new mirror starts with the source's layer, local pose and activeSelf.
        /// The source must be inside the root, or the walk ends in a null-key lookup. A mapped
        /// entry whose mirror was destroyed is recreated and overwritten.
        /// </summary>
        private Transform MapTransform(Transform source)
        {
            if (_transforms.TryGetValue(source, out Transform existing) && existing != null) return existing;
            Transform parent = MapTransform(source.parent);
            Transform copy = new GameObject(source.name).transform;
            copy.gameObject.layer = source.gameObject.layer;
            copy.SetParent(parent, false);
            copy.localPosition = source.localPosition;
            copy.localRotation = source.localRotation;
            copy.localScale = source.localScale;
            copy.gameObject.SetActive(source.gameObject.activeSelf);
            _transforms[source] = copy;
            _poses.Add(new PosePair(source, copy));
            return copy;
        }

        /// <summary>
        /// Null counts as internal, so optional references such as a missing root bone pass the
        /// check.
        /// </summary>
        private bool IsInternal(Transform value) { return value == null || value == _sourceRoot || value.IsChildOf(_sourceRoot); }
        private bool AreInternal(Transform[] values) { foreach (Transform value in values) if (!IsInternal(value)) return false; return true; }

        /// <summary>
        /// Copied once at discovery. Afterwards only enabled, meshes, materials, blocks, blend
        /// shapes and text are resynced.
        /// </summary>
        private static void CopyRendererSettings(Renderer source, Renderer copy)
        {
            copy.enabled = source.enabled;
            copy.shadowCastingMode = source.shadowCastingMode;
            copy.receiveShadows = source.receiveShadows;
            copy.lightProbeUsage = source.lightProbeUsage;
            copy.reflectionProbeUsage = source.reflectionProbeUsage;
            copy.probeAnchor = source.probeAnchor;
            copy.motionVectorGenerationMode = source.motionVectorGenerationMode;
            copy.allowOcclusionWhenDynamic = source.allowOcclusionWhenDynamic;
            copy.sortingLayerID = source.sortingLayerID;
            copy.sortingOrder = source.sortingOrder;
            copy.renderingLayerMask = source.renderingLayerMask;
        }

        /// <summary>
        /// Divides per axis. An axis whose parent scale is within 0.00001 of zero keeps the source
        /// value rather than dividing.
        /// </summary>
        private static Vector3 Divide(Vector3 scale, Vector3 parent)
        {
            return new Vector3(Mathf.Abs(parent.x) > 0.00001f ? scale.x / parent.x : scale.x, Mathf.Abs(parent.y) > 0.00001f ? scale.y / parent.y : scale.y, Mathf.Abs(parent.z) > 0.00001f ? scale.z / parent.z : scale.z);
        }

        /// <summary>
        /// The key combines renderer type and reason, so different reasons for one type are each
        /// logged once.
        /// </summary>
        private static void WarnFallback(Renderer source, string reason)
        {
            string key = source.GetType().FullName + ":" + reason;
            if (WarnedFallbacks.Add(key)) RailwayLog.Warning($"Mounted visual-frame fallback: {source.GetType().Name}: {reason}. Physics and original rendering are preserved.");
        }

        /// <summary>
        /// The root is already being destroyed, so only the originals are restored before the owner
        /// is notified.
        /// </summary>
        internal void ParentDestroyed()
        {
            if (_disposed) return;
            RestoreOriginals();
            _disposed = true;
            _onDestroyed(this);
        }

        /// <summary>
        /// Dispose sets _disposed before deactivating Root, so the OnDisable it causes returns
        /// early here and does not call the owner back.
        /// </summary>
        internal void ParentDisabled()
        {
            if (_disposed) return;
            Dispose();
            _onDestroyed(this);
        }

        /// <summary>
        /// Does not call _onDestroyed. The flag is set first so the lifetime callbacks triggered by
        /// the deactivation and Destroy below do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            RestoreOriginals();
            if (Root != null) { Root.gameObject.SetActive(false); UnityEngine.Object.Destroy(Root.gameObject); }
        }

        /// <summary>
        /// Leaves the copies alone; they go away with Root.
        /// </summary>
        private void RestoreOriginals()
        {
            foreach (RendererPair pair in _entries) pair.Restore();
            foreach (KeyValuePair<Animator, AnimatorCullingMode> pair in _animators) if (pair.Key != null) pair.Key.cullingMode = pair.Value;
        }
    }

    /// <summary>
    /// Sits on Root and forwards its disable and destroy events to the frame.
    /// </summary>
    internal sealed class MountedRenderFrameLifetime : MonoBehaviour
    {
        internal MountedRenderFrame Frame;
        private void OnDisable() { if (Frame != null) Frame.ParentDisabled(); }
        /// <summary>
        /// Frame is cleared so the destroyed component cannot call the frame again.
        /// </summary>
        private void OnDestroy() { if (Frame != null) { Frame.ParentDestroyed(); Frame = null; } }
    }
}
