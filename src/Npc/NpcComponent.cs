using System.Linq;
using SolnoNia.Client;
using SolnoNia.Server;
using SolnoNia.Shared;
using SolnoNia.UI;
using UnityEngine;

namespace SolnoNia.Npc;

/// <summary>Attached to every spawned NPC.
///
/// The ZDO carries the NPC's identity (tsn_profile) and a revision (tsn_rev). Everything visible
/// follows the EFFECTIVE profile - config plus this NPC's overrides - which is rebuilt whenever
/// either the revision or the config generation changes.</summary>
public class NpcComponent : MonoBehaviour, Hoverable, Interactable
{
    ZNetView _view;
    /// <summary>
    /// -1 never matches a real revision, and _visual starts null, so the first EnsureVisual always
    /// builds.
    /// </summary>
    int _visualRev = -1;
    int _visualConfig = -1;
    NpcVisual.Built _visual;
    float _hoverOffset = 2f;

    // effective profile, cached against the ZDO revision and the config generation
    NpcProfile _eff;
    int _effRev = -1;
    int _effConfig = -1;
    float _nextEffCheck;

    // greet / idle
    bool _near;
    float _nextTalkCheck;
    float _nextIdle;
    float _nextIdleSound;

    // follow the real ZNetView's validity, not just whether the reference is set
    public ZDO Zdo =>
        _view != null && _view.IsValid() ? _view.GetZDO() : null;

    public string ProfileId => Zdo?.GetString("tsn_profile", "") ?? "";

    static bool Headless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

    /// <summary>The server's own config when hosting from this process, otherwise what the
    /// server pushed to this client.</summary>
    static ConfigBundle CurrentConfig => ServerHost.Running ? ServerHost.Config.Current : ClientState.Config;

    /// <summary>The merged profile the player sees; null until the server's config arrives.
    /// Cached against the ZDO's tsn_rev AND the local config generation - a config reload swaps
    /// every profile object, so a cache keyed only on the ZDO would hand out a stale snapshot.</summary>
    public NpcProfile Profile
    {
        get
        {
            var zdo = Zdo;
            // Without a valid ZDO the last cached profile is returned unchanged, which may still
            // be null.
            if (zdo == null) return _eff;
            int rev = zdo.GetInt("tsn_rev", 0);
            int cfg = ClientState.ConfigVersion;
            // A null _eff is retried on every read, so an NPC resolved before the config arrived
            // picks it up later.
            if (rev != _effRev || cfg != _effConfig || _eff == null)
            {
                _eff = NpcData.Effective(CurrentConfig, zdo);
                _effRev = rev;
                _effConfig = cfg;
            }
            return _eff;
        }
    }

    public string DisplayName => Profile?.Name ?? "Villager";

    void Awake() => _view = GetComponent<ZNetView>();

    void Start()
    {
        if (_view == null || !_view.IsValid())
        {
            // Preview without a ZDO: only show the model of the currently selected profile.
            var config = ClientState.Config;
            // The preview falls back to the first configured profile when the selected id is not
            // in the config.
            var profile = config?.GetProfile(NpcHammer.SelectedProfile) ?? config?.Profiles.FirstOrDefault();
            if (profile != null && !Headless) _visual = NpcVisual.Build(transform, profile);
            return;
        }
        _lastPos = transform.position;
        // Only a freshly placed NPC with no profile, owned by this client, asks the server to
        // register it, and only once per component.
        if (string.IsNullOrEmpty(ProfileId) && _view.IsOwner() && Player.m_localPlayer != null && !_registered)
        {
            _registered = true;
            var uid = Zdo.m_uid;
            ClientState.Send("admin.register", new AdminRegisterRequest
            {
                ZdoUser = uid.UserID,
                ZdoId = uid.ID,
                ProfileId = NpcHammer.SelectedProfile
            }, r =>
            {
                ClientState.Notify(r.Message);
                // Bind THIS component, not whatever is selected now.
                if (r.Ok && this != null) NpcEditor.Open(this);
            });
        }
    }

    bool _registered;

    void Update()
    {
        if (_view == null || !_view.IsValid()) return;
        NpcProfile eff;
        // The cached profile is re-checked every 0.5 s, or every frame while it is still null.
        if (Time.time >= _nextEffCheck || _eff == null)
        {
            _nextEffCheck = Time.time + 0.5f;   // effective view refreshed a few times a second
            eff = Profile;
        }
        else eff = _eff;
        if (eff == null) return;

        // Headless processes skip models, speech and animation but still run the patrol.
        if (!Headless)
        {
            EnsureVisual(eff);
            Talk(eff);
            Animate();
        }
        Patrol(eff);
    }

    // smoothed ground speed -> the humanoid "forward_speed" float, so walking models play
    // their walk cycle.
    Vector3 _lastPos;
    float _speed;

    void Animate()
    {
        // Clamping dt keeps the speed division finite on a zero-length frame.
        float dt = Mathf.Max(Time.deltaTime, 0.0001f);
        float raw = (transform.position - _lastPos).magnitude / dt;
        _lastPos = transform.position;
        // Smoothing factor is 8·dt; at 60 fps (dt ≈ 0.0167) each frame closes about 13% of the
        // gap, and Lerp clamps at dt ≥ 0.125.
        _speed = Mathf.Lerp(_speed, raw, 8f * dt);
        if (_visual != null && _visual.Has("forward_speed"))
            _visual.Animator.SetFloat("forward_speed", _speed > 0.05f ? _speed : 0f);
    }

    void OnDestroy()
    {
        NpcVisual.Destroy(_visual);
        _visual = null;
        if (Chat.instance != null) Chat.instance.ClearNpcText(gameObject);   // drop any speech bubble on this object
    }

    // ---- visual -------------------------------------------------------------------------

    void EnsureVisual(NpcProfile eff)
    {
        // Rebuilds only when Profile has re-keyed the cache to a new revision or config
        // generation.
        if (_visual != null && _visualRev == _effRev && _visualConfig == _effConfig) return;

        NpcVisual.Destroy(_visual);
        _visual = NpcVisual.Build(transform, eff);
        _visualRev = _effRev;
        _visualConfig = _effConfig;
        // Hover and speech height sit 0.3 above the model; with no model this gives 2.3.
        _hoverOffset = (_visual?.Height ?? 2f) + 0.3f;
        NpcPins.Discovered(this);
    }

    /// <summary>Play a model animation trigger by name, but ONLY if the model declares it.</summary>
    void Emote(string trigger)
    {
        if (_visual == null || !_visual.Has(trigger)) return;
        _visual.Animator.SetTrigger(trigger);
    }

    void Say(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || Chat.instance == null) return;
        Chat.instance.SetNpcText(gameObject, Vector3.up * _hoverOffset, 20f, 6f, "", text, false);
    }

    void Sound(string prefab)
    {
        if (string.IsNullOrWhiteSpace(prefab) || ZNetScene.instance == null) return;
        var sound = ZNetScene.instance.GetPrefab(prefab.Trim());
        if (!sound)
        {
            Log.Warn("NPC sound '" + prefab + "' not found");
            return;
        }
        // The previous flag value is restored in finally, so it is put back even if Instantiate
        // throws.
        bool prev = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try { Object.Instantiate(sound, transform.position + Vector3.up, Quaternion.identity); }
        finally { ZNetView.m_forceDisableInit = prev; }
    }

    // ---- greet / idle -------------------------------------------------------------------

    void Talk(NpcProfile eff)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        if (Time.time < _nextTalkCheck) return;
        // Proximity and idle timers are evaluated at most four times a second.
        _nextTalkCheck = Time.time + 0.25f;

        var b = eff.Behaviour;
        // Greeting range is never below 1.
        float range = Mathf.Max(1f, b.GreetRange);
        float dist = Vector3.Distance(player.transform.position, transform.position);

        if (!_near && dist < range)
        {
            _near = true;
            Say(eff.Greeting);
            Emote(b.GreetAnimation);
        }
        else if (_near && dist > range + 2f)
        {
            _near = false;
            Say(b.Goodbye);
            Emote(b.GoodbyeAnimation);
        }

        // The idle timer advances even when the player is far away; the emote only plays within
        // 40. Intervals under 5 s become 5 s.
        if (!string.IsNullOrEmpty(b.IdleAnimation) && Time.time >= _nextIdle)
        {
            _nextIdle = Time.time + Mathf.Max(5f, b.IdleEverySeconds);
            if (dist < 40f) Emote(b.IdleAnimation);
        }

        // Unlike the idle animation, an idle sound needs a positive interval; 0 disables it.
        if (!string.IsNullOrEmpty(b.IdleSound) && b.IdleSoundEverySeconds > 0f && Time.time >= _nextIdleSound)
        {
            _nextIdleSound = Time.time + Mathf.Max(5f, b.IdleSoundEverySeconds);
            if (dist < 40f) Sound(b.IdleSound);
        }
    }

    // ---- patrol -------------------------------------------------------------------------

    int _patrolIndex;
    float _pauseUntil;

    void Patrol(NpcProfile eff)
    {
        var patrol = eff.Behaviour.Patrol;
        // Only the ZDO owner steps the patrol; other clients leave the transform alone.
        if (patrol.Points.Count == 0 || !_view.IsOwner()) return;
        if (Time.time < _pauseUntil) return;
        // the route can change while the walk index survives, so a shorter route would
        // otherwise be indexed out of bounds
        if (_patrolIndex >= patrol.Points.Count) _patrolIndex = 0;

        var target = patrol.Points[_patrolIndex];
        var dest = new Vector3(target.X, target.Y, target.Z);
        var pos = transform.position;
        var delta = dest - pos;
        // Arrival is judged on horizontal distance only; height comes from the ground below.
        delta.y = 0f;
        float dist = delta.magnitude;

        // Within 0.4 of a point the NPC pauses, then moves on, wrapping to the first point after
        // the last.
        if (dist < 0.4f)
        {
            _pauseUntil = Time.time + Mathf.Max(0f, patrol.PauseSeconds);
            _patrolIndex = (_patrolIndex + 1) % patrol.Points.Count;
            return;
        }

        var dir = delta / dist;
        // Speed is at least 0.1 units per second.
        float step = Mathf.Max(0.1f, patrol.Speed) * Time.deltaTime;
        // Capping the step at the remaining distance prevents overshooting the point.
        var next = pos + dir * Mathf.Min(dist, step);
        // Without a ground height, y stays where it was, since dir has no vertical part.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(next, out float ground))
            next.y = ground;
        transform.position = next;
        // dir is non-zero here because dist is at least 0.4.
        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir), 5f * Time.deltaTime);
    }

    // ---- Hoverable / Interactable -------------------------------------------------------

    public string GetHoverText()
    {
        var eff = Profile;
        string verb = eff == null ? "..." : Verb(eff.Role);
        string text = DisplayName + "\n[<color=yellow><b>$KEY_Use</b></color>] " + verb;

        if (ClientState.IsLocalAdmin)
            text += "\n[<color=yellow><b>Shift + $KEY_Use</b></color>] Edit NPC  <color=#999999>" + ProfileId + "</color>";

        return Localization.instance.Localize(text);
    }

    public string GetHoverName() => DisplayName;
    public float GetHoverOffset() => _hoverOffset;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held-key repeats and any humanoid other than the local player are ignored.
        if (hold || user != Player.m_localPlayer) return false;

        if (alt)
        {
            if (ClientState.IsLocalAdmin) NpcEditor.Open(this);
            else ClientState.Notify("Only admins can edit NPCs.");
            return true;
        }

        var eff = Profile;
        if (eff == null)
        {
            // Config not here yet, or the profile genuinely doesn't exist - say which,
            // rather than silently doing nothing.
            ClientState.Notify(ClientState.Config == null
                ? "Still connecting to the server..."
                : "This NPC's profile '" + ProfileId + "' isn't set up on the server.");
            return false;
        }

        Emote(eff.Behaviour.InteractAnimation);
        Sound(eff.Behaviour.InteractSound);

        // Quest talk progress is reported before routing, whatever the role.
        QuestClient.OnTalk(eff.Id);

        // Dialogue beats the role menus: a quest giver's dialogue is their whole
        // interaction, and the commerce NPCs simply don't have any.
        if (eff.Dialogue != null && eff.Dialogue.Nodes.Count > 0)
            DialoguePanel.Open(this, eff);
        else if (eff.Role == "decoration")
            Say(eff.Greeting);
        else
            NpcPanel.Open(this, eff);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>
    /// Unknown or empty roles show "Talk".
    /// </summary>
    static string Verb(string role)
    {
        switch (role)
        {
            case "marketplace": return "Marketplace";
            case "trader": return "Trade";
            case "banker": return "Bank";
            case "teleporter": return "Travel";
            case "quest": return "Quests";
            case "gambler": return "Gamble";
            case "buffer": return "Blessings";
            case "info": return "Read";
            case "feedback": return "Report";
            case "leaderboard": return "Rankings";
            case "transmog": return "Change looks";
            case "chronicler": return "Boss writs";
            default: return "Talk";
        }
    }
}
