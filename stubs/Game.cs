// Stand-in for the game BoxInfo runs in, which can't run here: the classes and fields the plug-in
// names, most of which it reads through Traverse. What the plug-in asks of the game (the cursor
// freed, aiming and the pause menu held off, menu sounds, a copy dressed) is recorded in plain
// fields for the host (example/) and tests to read; nothing is drawn or played.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public class PhysGrabObject : MonoBehaviour { }

public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public RoomVolumeCheck RoomVolumeCheck;
    public string steamID;
    public string playerName;
    public PlayerCosmetics playerCosmetics;
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public bool chatActive;
    private void Awake() => instance = this;
}

public enum InputKey { Back }

public static class SemiFunc
{
    // The last cursor unlock asked for, and the frame aiming was last held off.
    public static float cursorUnlockTimer;
    public static int aimingDisabledFrame = -1;

    public static void CursorUnlock(float time) => cursorUnlockTimer = time;
    public static void InputDisableAiming() => aimingDisabledFrame = Time.frameCount;
    // The game's binding: Back is Escape.
    public static bool InputDown(InputKey key) => key == InputKey.Back && Input.GetKeyDown(KeyCode.Escape);
    public static List<PlayerAvatar> PlayerGetList() => new List<PlayerAvatar>(Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None));
}

public class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;
    public float hideTimer;
    private void Awake() => instance = this;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float InputDisableTimer;
    private void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public float disableEscMenuTimer;
    private void Awake() => instance = this;
}

public class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType { Action, Confirm, Deny, Dud, Tick }

    public static MenuManager instance;
    // The menu sounds asked for, in order, and the frame text input was last said to be active.
    public readonly List<string> effects = new List<string>();
    public int textInputFrame = -1;
    private void Awake() => instance = this;

    public void TextInputActive() => textInputFrame = Time.frameCount;
    public void MenuEffectClick(MenuClickEffectType type, MonoBehaviour page = null, float pitch = -1f, float volume = -1f, bool soundOnly = false, bool forced = false) =>
        effects.Add("Click " + type);
    public void MenuEffectHover(float pitch = -1f, float volume = -1f) => effects.Add("Hover");
    public void MenuEffectPopUpOpen() => effects.Add("PopUpOpen");
    public void MenuEffectPopUpClose() => effects.Add("PopUpClose");
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public Color colorYellow;
    private void Awake() => instance = this;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;
    private void Awake() => instance = this;
}

public class CosmeticTokenUI : MonoBehaviour
{
    public static CosmeticTokenUI instance;
    public GameObject tokenPrefab;
    private void Awake() => instance = this;
}

public class CosmeticTokenUIElement : MonoBehaviour
{
    public Color[] rarityColors;
}

public class MenuLoadingGraphics : MonoBehaviour
{
    public Transform loadingCircle;
    public Transform loadingHourglass;
    public AnimationCurve hourglassCurve;
}

public class CosmeticAsset : ScriptableObject
{
    public string assetId;
    public string assetName;
}

public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    public List<CosmeticAsset> cosmeticAssets = new List<CosmeticAsset>();
    private void Awake() => instance = this;
}

public class PlayerAvatarMenu : MonoBehaviour
{
    public bool iconMakerAvatar, worldAvatar, expressionAvatar;
    public Transform cameraAndStuff;
}

public class PlayerCosmetics : MonoBehaviour
{
    public List<int> cosmeticEquippedRaw = new List<int>();
    public int[] colorsEquipped = new int[0];
    public bool previewCosmetics, previewColors;

    public void SetupCosmeticsLogic(int[] cosmetics, bool fromMenu) => cosmeticEquippedRaw = new List<int>(cosmetics ?? new int[0]);
    public void SetupColorsLogic(int[] colors) => colorsEquipped = (int[])colors.Clone();
}

public class PlayerEyes : MonoBehaviour
{
    // Where the eyes were last told to look.
    public Vector3 lookAt;
    public GameObject lookTarget;
    public void Override(Vector3 position, float time, GameObject target) { lookAt = position; lookTarget = target; }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Transform headLookAtTransform;
}

public class CameraZoom : MonoBehaviour { }
