// Stand-in for the game's own types (global namespace, as the plugin names them) and Photon's
// PhotonView. They hold only what the plugin reads; the host sets them up as a level would.
using UnityEngine;

/// <summary>Anything the player can interact with. The plugin calls no member of it.</summary>
public interface IInteractible { }

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public bool isBot;
    public bool IsLocal => this == localCharacter;
}

public class CharacterInteractible : MonoBehaviour, IInteractible
{
    public Character character;
}

public enum ItemState { Ground, Held, InBackpack }

public class Item : MonoBehaviour, IInteractible
{
    public ItemState itemState;
}

/// <summary>The backpack model that rides on a character's back.</summary>
public class BackpackOnBackVisuals : MonoBehaviour, IInteractible { }

public class LocalizedText
{
    public enum Language { English, French, Italian, German, SpanishSpain, SpanishLatam, BRPortuguese, Russian, Ukrainian, SimplifiedChinese, TraditionalChinese, Japanese, Korean, Polish, Turkish }
    public static Language CURRENT_LANGUAGE = Language.English;
}

namespace Photon.Pun
{
    /// <summary>A plain component here: networking is not part of the stand-in.</summary>
    public class PhotonView : MonoBehaviour { }
}
