// Stands in for the game's classes: GameNetcodeStuff.PlayerControllerB, StartOfRound, suits, enemies and items.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled, isPlayerDead, inTerminalMenu, isTypingChat;
        public VoicePlayerState voicePlayerState;
        public string voicePlayerName;
        public SkinnedMeshRenderer thisPlayerModel;
        public Transform playerGlobalHead;
        public int currentSuitID;
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts;
    public DissonanceComms voiceChatModule;
    public UnlockablesList unlockablesList;
    void Awake() => Instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { }
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class UnlockableItem
{
    public string unlockableName;
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isHeld;
}

public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    public int currentSuitID;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSuit(int suitId) => currentSuitID = suitId;
}

public class UnlockableSuit : MonoBehaviour
{
    public int suitID;
    /// <summary>
    /// Here the switch only sets currentSuitID, whereas the game's method also changes the player's
    /// suit appearance and syncs the choice over the network.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchSuitToThis(PlayerControllerB playerWhoTriggered = null)
    {
        (playerWhoTriggered ? playerWhoTriggered : StartOfRound.Instance.localPlayerController).currentSuitID = suitID;
    }
}
