// Stand-in for the host game's room NPCs, shops and shrines (the stand-in floors place none).
using UnityEngine;

/// <summary>
/// Every class here is an empty MonoBehaviour, while the game's own ones hold their behaviour.
/// </summary>
public class TalkDoerLite : MonoBehaviour { }
public class TalkDoer : MonoBehaviour { }
public class BaseShopController : MonoBehaviour { }
public class ShopItemController : MonoBehaviour { }
public class ShrineController : MonoBehaviour { }
public class AdvancedShrineController : MonoBehaviour { }
public class ChallengeShrineController : MonoBehaviour { }
public class BeholsterShrineController : MonoBehaviour { }
public class GunberMuncherController : MonoBehaviour { }
public class SellCellController : MonoBehaviour { }
public class NoteDoer : MonoBehaviour { }
public class MirrorController : MonoBehaviour { }
public class BabyDragunJailController : MonoBehaviour { }
public class SecretFloorInteractableController : MonoBehaviour { }
public class ParadoxPortalController : MonoBehaviour { }
public class BasicInteractItemGiver : MonoBehaviour { }
