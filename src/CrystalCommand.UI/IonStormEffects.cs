using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using CrystalCommand.Core;
using CrystalCommand.Presentation;

namespace CrystalCommand.UI
{
    /// <summary>
    /// Ion Storm atmosphere — restrained, comfort-first:
    ///  * capped mote particles (70 on low tier, 180 otherwise), local space, NO emission burst on trigger (opening only fades in);
    ///  * echo-green ambient haze via a scene-unscaled HUD overlay, alpha ≤ 0.09;
    ///  * fade in/out 1.5 s; zero gameplay/economy/decision coupling;
    ///  * all resources created lazily on the first activation change (until then
    ///    `EnsureResources` never runs → zero extra allocation); `ResetMatchLifecycle()`
    ///    returns the bindings to an idle, allocation-free state.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class IonStormEffects : MonoBehaviour
    {
        private static readonly Color HazeColor = new Color(0.35f, 1f, 0.62f, 1f); // echo green #59FF9E
        private const float FadeSeconds = 1.5f;
        private const float HazeAlphaMin = 0.050f;
        private const float HazeAlphaMax = 0.085f; // ≤ 0.09 cap

        private Camera _camera;
        private GameObject _motesGo;
        private ParticleSystem _motes;
        private Canvas _hazeCanvas;
        private Image _haze;

        private bool _active;
        private float _blend; // 0..1 fade in/out envelope

        public bool IsActive => _active;
        public float Blend => _blend;

        // Mote count: mobile and WebGL platforms keep the particle budget lower.
        private static bool LowTier => Application.isMobilePlatform || Application.platform == RuntimePlatform.WebGLPlayer;

        /// <summary>
        /// Attach motes to the given camera so they follow it.
        /// </summary>
        public void Bind(Camera camera)
        {
            // If called before the motes exist, this only stores the camera. BuildMotes parents to
            // it later.
            _camera = camera;
            if (_motesGo != null && _camera != null)
            {
                _motesGo.transform.SetParent(_camera.transform, false);
            }
        }

        /// <summary>
        /// Unchanged state is a no-op, so repeated calls never restart the system. Turning off only
        /// stops emission: live motes finish their lifetimes and Update deactivates the object once
        /// the count reaches 0.
        /// </summary>
        public void SetActive(bool active)
        {
            if (active == _active) return;
            _active = active;
            EnsureResources();
            if (_motes != null)
            {
                if (active)
                {
                    _motesGo.SetActive(true);
                    _motes.Play(true);
                }
                else
                {
                    _motes.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        /// <summary>Idle reset: disable motes, clear haze, drop the fade envelope. Zero allocation.</summary>
        public void ResetMatchLifecycle()
        {
            // This sets _active directly, so a later SetActive(true) still counts as a change and
            // restarts the motes.
            _active = false;
            _blend = 0f;
            if (_motes != null)
            {
                _motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                _motesGo.SetActive(false);
            }
            if (_haze != null) _haze.enabled = false;
        }

        private void Update()
        {
            var target = _active ? 1f : 0f;
            // Idle only once the fade has reached 0 while inactive. During a fade-out the haze
            // keeps updating so its alpha can decay.
            if (Mathf.Approximately(_blend, target) && !_active)
            {
                // Steady idle: keep cost near zero.
                if (_haze != null && _haze.enabled) _haze.enabled = false;
                if (_motesGo != null && _motesGo.activeSelf && _motes != null && _motes.particleCount == 0)
                {
                    _motesGo.SetActive(false);
                }
                return;
            }

            // Unscaled time lets the fade run even when timeScale is 0. Each second moves 1/1.5,
            // so a full fade takes 1.5s.
            _blend = Mathf.MoveTowards(_blend, target, Time.unscaledDeltaTime / FadeSeconds);

            // Falls back to Camera.main when no camera was bound. Bind then reparents the motes
            // under it.
            if (_camera == null)
            {
                _camera = Camera.main;
                Bind(_camera);
            }

            if (_haze != null)
            {
                // Slow breathing, then gated by the fade envelope: alpha = lerp(cap) * blend.
                var breath = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 1.7f);
                var alpha = Mathf.Lerp(HazeAlphaMin, HazeAlphaMax, breath) * _blend;
                // The haze is disabled below 0.001, so a faded-out overlay is not drawn at all.
                _haze.enabled = alpha > 0.001f;
                _haze.color = new Color(HazeColor.r, HazeColor.g, HazeColor.b, alpha);
            }
        }

        private void EnsureResources()
        {
            if (_camera == null) _camera = Camera.main;
            if (_motesGo == null) BuildMotes();
            if (_hazeCanvas == null) BuildHaze();
        }

        private void BuildMotes()
        {
            _motesGo = new GameObject("[IonStormMotes]");
            if (_camera != null) _motesGo.transform.SetParent(_camera.transform, false);
            else _motesGo.transform.SetParent(transform, false);
            _motesGo.transform.localPosition = new Vector3(0f, 0f, 14f);
            _motesGo.transform.localRotation = Quaternion.identity;

            _motes = _motesGo.AddComponent<ParticleSystem>();
            // The system is stopped right after AddComponent so nothing emits before the modules
            // below are configured.
            _motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = _motes.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local; // local space: follows camera
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.2f); // drift dominated by velocity-over-lifetime
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.30f, 1f, 0.55f, 0.9f), new Color(0.35f, 0.95f, 1f, 0.9f));
            // The cap and the emission rate scale together. Low tier gives 16/s × up to 4.5s ≈ 72
            // against a cap of 70; otherwise 42 × 4.5 ≈ 189 against 180.
            main.maxParticles = LowTier ? 70 : 180;

            var emission = _motes.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(LowTier ? 16f : 42f);
            // NOTE: no emission burst — opening only fades in, never a pop.

            var shape = _motes.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(30f, 18f, 8f); // wide field in front of the camera

            var vol = _motes.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            vol.x = new ParticleSystem.MinMaxCurve(1.2f, 3.2f); // plasma-weather wind, sideways drift
            vol.y = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
            vol.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);

            if (!LowTier)
            {
                var noise = _motes.noise;
                noise.enabled = true;
                noise.strength = 0.6f;
                noise.frequency = 0.4f;
                noise.quality = ParticleSystemNoiseQuality.Low;
            }

            var col = _motes.colorOverLifetime;
            col.enabled = true;
            var gradient = new Gradient();
            // Alpha rises 0→1 over the first 20% of life, eases to 0.8 by 70%, and ends at 0, so
            // motes never pop in or out.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.2f),
                    new GradientAlphaKey(0.8f, 0.7f),
                    new GradientAlphaKey(0f, 1f),
                });
            col.color = gradient;

            var renderer = _motesGo.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var mat = EnvironmentController.GetWeatherMaterial();
            if (mat != null) renderer.sharedMaterial = mat;

            _motesGo.SetActive(false);
        }

        private void BuildHaze()
        {
            var go = new GameObject("[IonStormHaze]", typeof(RectTransform), typeof(Canvas));
            go.transform.SetParent(transform, false);
            _hazeCanvas = go.GetComponent<Canvas>();
            _hazeCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _hazeCanvas.sortingOrder = -50; // behind HUD canvases, above gameplay frame

            var imgGo = new GameObject("Haze", typeof(RectTransform), typeof(Image));
            imgGo.transform.SetParent(go.transform, false);
            var rt = imgGo.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            _haze = imgGo.GetComponent<Image>();
            // Not a raycast target, so the full-screen haze never swallows HUD input.
            _haze.raycastTarget = false;
            _haze.color = new Color(HazeColor.r, HazeColor.g, HazeColor.b, 0f);
            _haze.enabled = false;
        }

        private void OnDestroy()
        {
            // The motes may be parented under the camera rather than this object, so they need an
            // explicit Destroy.
            if (_motesGo != null) Destroy(_motesGo);
            if (_hazeCanvas != null) Destroy(_hazeCanvas.gameObject);
        }
    }
}
