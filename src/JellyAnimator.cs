/*
 * Deforms a model with one matrix each frame, rotating it about the center of its bounds and
 * stretching it vertically while keeping its lowest point fixed. Build gathers the renderers,
 * computes root-local bounds and reduces the visual transforms to the top-most ones that do not
 * nest inside each other. Each of those is either moved directly or, when collider protection is
 * on and its subtree holds colliders, has its mesh renderers hidden and copied into proxy objects
 * that are moved instead. LateUpdate builds the matrix from Plugin's phase and stretch values, and
 * ApplyMatrix writes it onto every node relative to a remembered base pose, so identity restores
 * that pose. OnDestroy restores the pose, re-enables hidden renderers and destroys the proxies.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace JellyInteractMod
{
    // Applies one time-varying matrix to the visual model under this object.
    // Only visual transforms and proxy meshes are changed.
    internal sealed class JellyAnimator : MonoBehaviour
    {
        /// <summary>
        /// One animated target. With Source null, Node is a model transform moved relative to
        /// BaseLocal; with Source set, Node is a proxy that copies its source renderer's world
        /// matrix every frame.
        /// </summary>
        private sealed class VisualNode
        {
            public Transform Node;
            public Transform Parent;
            public Renderer Source;
            public Renderer ProxyRenderer;
            /// <summary>
            /// Untransformed parent-local pose of a direct node; it is re-captured whenever the
            /// transform no longer matches the Last* values written on the previous frame.
            /// </summary>
            public Matrix4x4 BaseLocal;
            public bool HasApplied;
            public Vector3 LastPos, LastScale;
            public Quaternion LastRot;
            /// <summary>
            /// Local scale at build time, read only by the drift check.
            /// </summary>
            public Vector3 InitialScale;
        }

        private readonly List<VisualNode> _nodes = new List<VisualNode>();
        private readonly List<GameObject> _proxies = new List<GameObject>();
        /// <summary>
        /// Original mesh renderers disabled in favor of proxies; OnDestroy re-enables them.
        /// </summary>
        private readonly List<Renderer> _hidden = new List<Renderer>();

        private Transform _root;
        private MonoBehaviour _source;
        private bool _isCharacter;
        /// <summary>
        /// Midpoint of the root-local bounds, used as the pivot for both rotation and stretch.
        /// </summary>
        private Vector3 _localCenter;
        private Vector3 _localMin, _localMax;   // source-local model bounds
        private bool _ready;
        /// <summary>
        /// Set once a matrix has been written, so that going neutral writes identity once rather
        /// than every frame.
        /// </summary>
        private bool _applied;
        private float _driftTimer;
        private bool _driftReported;

        internal bool Ready { get { return _ready; } }
        /// <summary>
        /// Human-readable summary of the last Build, including counts and the world pivot.
        /// </summary>
        internal string Report = "(not built)";

        /// <summary>
        /// Returns false when there are no renderers, no usable bounds or no nodes. It must succeed
        /// (Ready) before LateUpdate does anything.
        /// </summary>
        internal bool Build(MonoBehaviour source)
        {
            _source = source;
            _root = transform;
            _isCharacter = source is CharacterInteractible;
            _nodes.Clear();
            _ready = false;
            _applied = false;

            Renderer[] rs;
            try { rs = GetComponentsInChildren<Renderer>(true); }
            catch { return false; }
            if (rs == null || rs.Length == 0) return false;
            Vector3 bmin, bmax;
            if (!TryComputeLocalBounds(rs, out bmin, out bmax)) return false;
            _localMin = bmin; _localMax = bmax;
            _localCenter = (bmin + bmax) * 0.5f;
            // Clamped height is only used in Report.
            float height = Mathf.Max(0.0005f, bmax.y - bmin.y);

            var paths = new List<Transform>();
            var skinnedPaths = new HashSet<Transform>();
            foreach (var r in rs)
            {
                if (r == null || IsDecorative(r)) continue;
                // For CharacterInteractible sources, renderers under a BackpackOnBackVisuals
                // component are left out.
                if (source is CharacterInteractible && r.GetComponentInParent<BackpackOnBackVisuals>() != null) continue;
                bool bonePath;
                var node = ResolveVisualNode(r, out bonePath);
                if (node == null) continue;
                paths.Add(node);
                if (bonePath) skinnedPaths.Add(node);
            }
            if (paths.Count == 0) return false;

            // Sorting by depth below _root puts parents before children, so the filter below keeps
            // only top-most paths. For example, with A (depth 1) and A/B (depth 2), A is kept and
            // A/B is dropped as its child. This keeps the matrix from being applied twice through
            // nesting.
            paths.Sort(delegate(Transform a, Transform b) { return DepthInRoot(a).CompareTo(DepthInRoot(b)); });
            var ancestors = new List<Transform>();
            foreach (var p in paths)
            {
                if (p == null) continue;
                bool bad = false;
                foreach (var a in ancestors)
                    if (p == a || p.IsChildOf(a)) { bad = true; break; }
                if (!bad) ancestors.Add(p);
            }

            int collected = 0;
            int skip = 0;
            bool ownsRoot = true;
            var visited = new System.Text.StringBuilder();
            foreach (var t in ancestors)
            {
                if (t == null) continue;
                bool isRoot = t == _root;
                bool skinned = skinnedPaths.Contains(t);
                bool subtreeHasCollider = HasColliderInSubtree(t);
                // A JellyAnimator on this transform or above it, other than this one, already owns
                // the subtree, so it is skipped and counted.
                var busy = t.GetComponentInParent<JellyAnimator>();
                if (busy != null && busy != this)
                {
                    skip++;
                    if (Plugin.Diagnose.Value) visited.Append("[busy ").Append(t.name).Append("] ");
                    continue;
                }
                if (Plugin.Diagnose.Value) visited.Append(t.name).Append(" ");
                // With protection on, a non-root subtree without colliders is moved directly.
                // Otherwise a skinned bone subtree is moved directly and anything else goes
                // through proxies. With protection off, a root carrying a PhotonView is skipped
                // and everything else is moved directly.
                if (Plugin.ProtectColliders.Value && !isRoot && !subtreeHasCollider)
                {
                    AddNode(t);
                }
                else if (Plugin.ProtectColliders.Value)
                {
                    // Bone subtrees are moved directly because proxies are built only from
                    // MeshRenderers. Moving them also moves their colliders, so ownsRoot (reported
                    // as safe) turns false.
                    if (skinned && !isRoot) { AddNode(t); ownsRoot = false; continue; }
                    int made;
                    if (TryBuildProxySubtree(t, out made)) collected += made;
                    else skip++;
                }
                else if (isRoot && t.GetComponent<PhotonView>() != null) skip++;
                else { AddNode(t); if (isRoot || subtreeHasCollider) ownsRoot = false; }
            }

            // Ready exactly when at least one node was added, direct or proxy.
            _ready = _nodes.Count > 0;
            Report = string.Format("type={0} renderers={1} nodes={2} proxy={3} skip={4} safe={5} pivotW={6} h={7:F2}{8}",
                source != null ? source.GetType().Name : "?", rs.Length, _nodes.Count, collected, skip,
                ownsRoot, _root.TransformPoint(_localCenter).ToString("F2"), height,
                Plugin.Diagnose.Value ? " || " + visited.ToString() : "");
            return _ready;
        }

        private void AddNode(Transform t)
        {
            // The current local TRS becomes the base pose that identity restores.
            _nodes.Add(new VisualNode { Node = t, Parent = t.parent, Source = null, BaseLocal = LocalOf(t), HasApplied = false, InitialScale = t.localScale });
        }

        private void AddProxyNode(GameObject proxy, Renderer source)
        {
            // BaseLocal stays identity because a proxy's pose is taken from its source each frame.
            _nodes.Add(new VisualNode { Node = proxy.transform, Parent = proxy.transform.parent, Source = source, ProxyRenderer = proxy.GetComponent<Renderer>(), BaseLocal = Matrix4x4.identity, HasApplied = false });
        }

        private static Matrix4x4 LocalOf(Transform t)
        {
            return Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale);
        }

        private static bool HasColliderInSubtree(Transform t)
        {
            // If the lookup throws, the subtree counts as having a collider, which sends it down
            // the protective path.
            try { return t.GetComponentInChildren<Collider>(true) != null; }
            catch { return true; }
        }

        /// <summary>
        /// Three passes loosen the filter: pass 0 uses non-decorative mesh and skinned renderers,
        /// pass 1 uses any mesh or skinned renderer, and pass 2 uses every renderer. The first pass
        /// that yields a corner wins, and bounds of zero size are ignored.
        /// </summary>
        private bool TryComputeLocalBounds(Renderer[] renderers, out Vector3 bmin, out Vector3 bmax)
        {
            bmin = Vector3.zero; bmax = Vector3.zero;
            // toRoot maps renderer-local points into root-local space.
            Matrix4x4 worldToRoot = _root.worldToLocalMatrix;
            for (int pass = 0; pass < 3; pass++)
            {
                bool first = false;
                foreach (var r in renderers)
                {
                    if (r == null) continue;
                    bool geometry = r is MeshRenderer || r is SkinnedMeshRenderer;
                    if (pass == 0 && (!geometry || IsDecorative(r))) continue;
                    if (pass == 1 && !geometry) continue;
                    Bounds lb;
                    Matrix4x4 toRoot;
                    // A skinned renderer's bounds are in the space of its root bone.
                    var smr = r as SkinnedMeshRenderer;
                    try { lb = r.localBounds; toRoot = worldToRoot * (smr != null && smr.rootBone != null ? smr.rootBone : r.transform).localToWorldMatrix; }
                    catch { continue; }
                    if (lb.size == Vector3.zero) continue;
                    for (int i = 0; i < 8; i++)
                    {
                        // The bits of i choose min or max per axis. For example, i = 5 (binary
                        // 101) gives max.x, min.y and max.z, and the eight values of i give the
                        // eight corners.
                        var corner = new Vector3((i & 1) == 0 ? lb.min.x : lb.max.x, (i & 2) == 0 ? lb.min.y : lb.max.y, (i & 4) == 0 ? lb.min.z : lb.max.z);
                        var p = toRoot.MultiplyPoint3x4(corner);
                        if (!first) { bmin = p; bmax = p; first = true; }
                        else { bmin = Vector3.Min(bmin, p); bmax = Vector3.Max(bmax, p); }
                    }
                }
                if (first) return true;
            }
            return false;
        }

        /// <summary>
        /// Matched as case-insensitive substrings of transform names.
        /// </summary>
        private static readonly string[] EffectKeywords = { "VFX", "Particle", "Trail", "Spark", "Smoke" };
        private static readonly string[] HandKeywords = { "Hand" };

        private static bool IsEffect(Renderer r)
        {
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) return true;
            // Effect-type renderers count regardless of name; others count when a name within six
            // levels holds a keyword.
            return HasKeywordUp(r.transform, EffectKeywords, 6);
        }

        private static bool IsDecorative(Renderer r)
        {
            return IsEffect(r) || HasKeywordUp(r.transform, HandKeywords, 6);
        }

        private static bool HasKeywordUp(Transform t, string[] keys, int maxDepth)
        {
            int depth = 0;
            // depth++ < maxDepth checks the transform itself and up to maxDepth − 1 ancestors, so
            // 6 means the node plus five parents.
            while (t != null && depth++ < maxDepth)
            {
                var n = t.name;
                if (!string.IsNullOrEmpty(n))
                    for (int i = 0; i < keys.Length; i++)
                        if (n.IndexOf(keys[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
                t = t.parent;
            }
            return false;
        }

        // For skinned renderers, find the highest ancestor of the root bone
        // below _root; other renderers use their own transform.
        private Transform ResolveVisualNode(Renderer r, out bool bonePath)
        {
            bonePath = false;
            var smr = r as SkinnedMeshRenderer;
            if (smr != null)
            {
                var b = smr.rootBone;
                if (b != null)
                {
                    var top = b;
                    while (top.parent != null && top.parent != _root && top.parent.IsChildOf(_root)) top = top.parent;
                    if (top != _root && top.IsChildOf(_root)) { bonePath = true; return top; }
                    // A root bone that is _root itself or lies outside it gives no node, so that
                    // renderer is ignored.
                    return null;
                }
            }
            // Non-skinned renderers, and skinned ones without a root bone, use their own
            // transform, which may be _root itself.
            return r.transform;
        }

        // Creates real, visible-mesh-only proxy GameObjects for a collected subtree.
        // The originals are hidden (not deleted), so their PhotonView/components and
        // any simulated collider remain exactly as authored.
        private bool TryBuildProxySubtree(Transform t, out int made)
        {
            // All-or-nothing: if an active, enabled MeshRenderer has no mesh or its proxy fails,
            // every proxy made so far is destroyed and the originals stay visible. Disabled or
            // inactive renderers are skipped, and zero proxies also fails.
            made = 0;
            var createdProxies = new List<GameObject>();
            var sources = new List<Renderer>();
            MeshRenderer[] mrs;
            try { mrs = t.GetComponentsInChildren<MeshRenderer>(true); }
            catch { return false; }
            if (mrs == null || mrs.Length == 0) return false;
            foreach (var mr in mrs)
            {
                // Only currently visible renderers get proxies, so hidden parts stay hidden.
                if (mr == null || !mr.enabled || !mr.gameObject.activeInHierarchy) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null)
                {
                    Rollback(createdProxies);
                    return false;
                }
                var proxy = MakeProxy(mr, mf);
                if (proxy == null)
                {
                    Rollback(createdProxies);
                    return false;
                }
                createdProxies.Add(proxy);
                sources.Add(mr);
            }
            if (createdProxies.Count == 0) { Rollback(createdProxies); return false; }

            // Originals are hidden only after every proxy exists. sources and createdProxies share
            // indices, which pairs each proxy with its source.
            for (int i = 0; i < sources.Count; i++)
            {
                sources[i].enabled = false;
                _hidden.Add(sources[i]);
            }
            for (int i = 0; i < createdProxies.Count; i++)
            {
                _proxies.Add(createdProxies[i]);
                AddProxyNode(createdProxies[i], sources[i]);
                made++;
            }
            return true;
        }

        private GameObject MakeProxy(MeshRenderer mr, MeshFilter mf)
        {
            try
            {
                var go = new GameObject("JellyProxy");
                go.layer = mr.gameObject.layer;
                go.transform.SetPositionAndRotation(mr.transform.position, mr.transform.rotation);
                // Lossy scale is assigned while unparented so the world scale matches; SetParent
                // with worldPositionStays then computes the local values.
                go.transform.localScale = mr.transform.lossyScale;
                // Parent under the model root, keeping the current world pose.
                go.transform.SetParent(_root, true);
                var pmf = go.AddComponent<MeshFilter>();
                pmf.sharedMesh = mf.sharedMesh;
                var pmr = go.AddComponent<MeshRenderer>();
                pmr.sharedMaterials = mr.sharedMaterials;
                pmr.shadowCastingMode = mr.shadowCastingMode;
                pmr.receiveShadows = mr.receiveShadows;
                pmr.lightProbeUsage = mr.lightProbeUsage;
                pmr.reflectionProbeUsage = mr.reflectionProbeUsage;
                pmr.allowOcclusionWhenDynamic = mr.allowOcclusionWhenDynamic;
                // A failure here is ignored, leaving the proxy's default rendering layer mask.
                try { pmr.renderingLayerMask = mr.renderingLayerMask; } catch { }
                // Copy any per-renderer MaterialPropertyBlock.
                var block = new MaterialPropertyBlock();
                mr.GetPropertyBlock(block);
                // Per-renderer overrides are copied, so proxies look like the originals as long as
                // the block is not changed later.
                pmr.SetPropertyBlock(block);
                return go;
            }
            catch { return null; }
        }

        /// <summary>
        /// Destroy is deferred by Unity to the end of the frame; the list is cleared right away.
        /// </summary>
        private static void Rollback(List<GameObject> created)
        {
            for (int i = 0; i < created.Count; i++)
                if (created[i] != null) Destroy(created[i]);
            created.Clear();
        }

        private string BuildPath(Transform t)
        {
            var sb = new System.Text.StringBuilder(t.name);
            var p = t.parent;
            int up = 0;
            while (p != null && p != _root && up++ < 8) { sb.Insert(0, p.name + "/"); p = p.parent; }
            return sb.ToString();
        }

        /// <summary>
        /// Number of parent steps up to _root. For a transform outside _root it counts up to the
        /// scene root.
        /// </summary>
        private int DepthInRoot(Transform t)
        {
            int n = 0;
            var cur = t;
            while (cur != null && cur != _root) { n++; cur = cur.parent; }
            return n;
        }

        private void LateUpdate()
        {
            if (!_ready) return;
            // Fully neutral state must restore the exact captured pose.
            if (!(Plugin.Animating && Plugin.ShouldAffect(_source) && (AllowRotation || Plugin.StretchEnabled)))
            {
                if (_applied) { ApplyMatrix(Matrix4x4.identity); _applied = false; }
                return;
            }
            // Written every frame, not only when the values change, so external moves of the model
            // are followed.
            ApplyMatrix(BuildMatrix(Plugin.PhaseValue, Plugin.StretchValue));
            _applied = true;

            if (Plugin.Diagnose.Value) CheckDrift();
        }

        /// <summary>
        /// While diagnosing, once per second, compares each direct node's base scale with its
        /// build-time scale. A ratio outside 0.77–1.3 is logged once; for example, an initial Y of
        /// 1 and a base Y of 1.4 gives 1.4 and a warning. After one report the check stops for
        /// good.
        /// </summary>
        private void CheckDrift()
        {
            if (_driftReported || Plugin.Instance == null) return;
            _driftTimer += Time.deltaTime;
            if (_driftTimer < 1f) return;
            _driftTimer = 0f;
            for (int i = 0; i < _nodes.Count; i++)
            {
                var n = _nodes[i];
                // The object cast tests the reference itself, so proxy nodes are skipped even
                // after their source is destroyed.
                if (n.Node == null || (object)n.Source != null) continue;
                var s = n.BaseLocal.lossyScale;
                float stretch = s.y / Mathf.Max(0.0001f, Mathf.Abs(n.InitialScale.y));
                float unstretch = s.x / Mathf.Max(0.0001f, Mathf.Abs(n.InitialScale.x));
                if (stretch > 1.3f || stretch < 0.77f || unstretch > 1.3f || unstretch < 0.77f)
                {
                    _driftReported = true;
                    Plugin.Instance.Logger.LogWarning("[Jelly] DRIFT " + name + " node="
                        + n.Node.name + " baseScale=" + s.ToString("F3")
                        + " initial=" + n.InitialScale.ToString("F3"));
                    break;
                }
            }
        }

        private bool AllowRotation
        {
            // Characters rotate only when RotateCharacters also allows it.
            get { return Plugin.RotationEnabled && (!_isCharacter || Plugin.RotateCharacters.Value); }
        }

        /// <summary>
        /// The angle is phase × 360 × turns, with turns at least 0.05. For example, phase 0.25 and
        /// 2 turns give 180°. The matrix rotates about the pivot, then scales Y by k about the
        /// pivot, then shifts by f·(1 − k) so the bottom returns to its place.
        /// </summary>
        private Matrix4x4 BuildMatrix(float phase, float stretch)
        {
            float turns = Mathf.Max(0.05f, Plugin.RotationTurnsPerCycle.Value);
            float angle = AllowRotation ? phase * 360f * turns : 0f;
            float k = Plugin.StretchEnabled ? stretch : 1f;
            bool ws = Plugin.WorldSpace;
            Vector3 pivot = ws ? _root.TransformPoint(_localCenter) : _localCenter;
            Vector3 axis = ws ? Plugin.AxisValue : Vector3.up;
            float f;
            if (ws)
            {
                // Lowest world-Y of the source-local bounds: the model's real footprint.
                float minW = float.MaxValue;
                for (int i = 0; i < 8; i++)
                {
                    var lc = new Vector3((i & 1) == 0 ? _localMin.x : _localMax.x, (i & 2) == 0 ? _localMin.y : _localMax.y, (i & 4) == 0 ? _localMin.z : _localMax.z);
                    var w = _root.TransformPoint(lc);
                    if (w.y < minW) minW = w.y;
                }
                // f is the bottom's offset from the pivot. For example, with pivot y 1, bottom 0
                // and k 1.5, the bottom scales to 1 + (0 − 1)·1.5 = −0.5, then the shift of −1·(1
                // − 1.5) = 0.5 puts it back at 0.
                f = minW - pivot.y;
            }
            else
            {
                // In local space the bottom offset comes straight from the root-local bounds.
                f = _localMin.y - _localCenter.y;
            }
            Matrix4x4 rot = Matrix4x4.Rotate(Quaternion.AngleAxis(angle, axis));
            // Translate, rotate, translate back: rotation about the pivot instead of the origin.
            Matrix4x4 rotA = Matrix4x4.Translate(pivot) * rot * Matrix4x4.Translate(-pivot);
            Matrix4x4 sc = Matrix4x4.Scale(new Vector3(1f, k, 1f));
            Matrix4x4 scA = Matrix4x4.Translate(pivot) * sc * Matrix4x4.Translate(-pivot);
            Matrix4x4 fixFoot = Matrix4x4.Translate(new Vector3(0f, f * (1f - k), 0f));
            // In local space the matrix is built in the root's frame; ApplyMatrix works in world space.
            if (!ws) return _root.localToWorldMatrix * fixFoot * scA * rotA * _root.worldToLocalMatrix;
            return fixFoot * scA * rotA;
        }

        /// <summary>
        /// Proxies get t times their source's world matrix. Direct nodes map BaseLocal to world
        /// through the parent captured at build, apply t and map back to local, so identity puts
        /// back the base pose exactly.
        /// </summary>
        private void ApplyMatrix(Matrix4x4 t)
        {
            for (int i = 0; i < _nodes.Count; i++)
            {
                var item = _nodes[i];
                if (item.Node == null) continue;
                // A proxy stays on this path when its source object is destroyed, so it is hidden.
                if ((object)item.Source != null)
                {
                    // Proxy follows its source transform and visibility.
                    if (item.ProxyRenderer != null)
                    {
                        bool vis = item.Source != null && item.Source.gameObject.activeInHierarchy;
                        if (item.ProxyRenderer.enabled != vis) item.ProxyRenderer.enabled = vis;
                    }
                    if (item.Source != null) SetWorld(item.Node, t * item.Source.transform.localToWorldMatrix);
                    continue;
                }
                var cur = LocalOf(item.Node);
                // Adopt external changes to the transform since the last applied pose.
                if (!(item.HasApplied && (item.Node.localPosition - item.LastPos).sqrMagnitude < 1e-8f
                    && Quaternion.Angle(item.Node.localRotation, item.LastRot) < 0.05f
                    && (item.Node.localScale - item.LastScale).sqrMagnitude < 1e-8f))
                    item.BaseLocal = cur;
                var parent = item.Parent;
                // A null parent means the base pose is already in world space.
                var baseWorld = parent != null ? parent.localToWorldMatrix * item.BaseLocal : item.BaseLocal;
                var worldTarget = t * baseWorld;
                var newLocal = parent != null ? parent.worldToLocalMatrix * worldTarget : worldTarget;
                Vector3 pos; Quaternion rot; Vector3 scl;
                SetLocal(item.Node, newLocal, out pos, out rot, out scl);
                // The values actually written are stored so that next frame's comparison matches
                // them.
                item.LastPos = pos; item.LastRot = rot; item.LastScale = scl; item.HasApplied = true;
            }
        }

        // Writes a world-space matrix as parent-local TRS; shear is not
        // represented, while reflection keeps its sign on the X scale.
        private static void SetWorld(Transform t, Matrix4x4 world)
        {
            var m = t.parent != null ? t.parent.worldToLocalMatrix * world : world;
            SetLocal(t, m, out _, out _, out _);
        }

        /// <summary>
        /// The lengths of the columns give the scale, and a negative triple product flips the X
        /// sign. For example, columns (−2,0,0), (0,3,0), (0,0,1) give a cross product of (0,0,−6),
        /// a dot product of −6 and a scale of (−2,3,1) with identity rotation. A zero-length axis
        /// leaves its column unscaled and can fall back to identity rotation.
        /// </summary>
        private static void SetLocal(Transform t, Matrix4x4 m, out Vector3 pos, out Quaternion rot, out Vector3 scale)
        {
            Vector3 x = m.GetColumn(0);
            Vector3 y = m.GetColumn(1);
            Vector3 z = m.GetColumn(2);
            scale = new Vector3(x.magnitude, y.magnitude, z.magnitude);
            if (Vector3.Dot(Vector3.Cross(x, y), z) < 0f) scale.x = -scale.x;
            if (scale.x != 0f) x /= Mathf.Abs(scale.x);
            if (scale.y != 0f) y /= Mathf.Abs(scale.y);
            if (scale.z != 0f) z /= Mathf.Abs(scale.z);
            rot = z.sqrMagnitude > 1e-8f && y.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(z, y) : Quaternion.identity;
            pos = m.GetColumn(3);
            t.localPosition = pos;
            t.localRotation = rot;
            t.localScale = scale;
        }

        private void OnDestroy()
        {
            // The pose is restored first and any exception is swallowed, so the renderer and proxy
            // cleanup below still runs.
            try { if (_ready && _root != null && _applied) ApplyMatrix(Matrix4x4.identity); }
            catch { }
            // Originals are shown again before their proxies are destroyed.
            for (int i = 0; i < _hidden.Count; i++) if (_hidden[i] != null) _hidden[i].enabled = true;
            for (int i = 0; i < _proxies.Count; i++) if (_proxies[i] != null) Destroy(_proxies[i]);
            _hidden.Clear();
            _proxies.Clear();
            _nodes.Clear();
            _ready = false;
        }
    }
}
