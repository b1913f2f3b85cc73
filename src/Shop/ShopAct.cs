namespace GungeonRounds.Shop
{
    /// <summary>
    /// Byte-backed: MsgShopAction sends it as one byte, so members keep their order.
    /// </summary>
    public enum ShopAct : byte { BuyCard, BuyGun, RerollCards, RerollGuns, Ready, Unready, Tab, BuyTab, TrashTab, PickRelic, SellGun, DropCard }
}
