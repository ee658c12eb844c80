namespace SYVADEX.Themes.Immersive
{
    /// <summary> The desk sale view's visor half: the receipt it draws and whether it shows. </summary>
    internal interface IVisorDeskSaleView
    {
        void SetReceipt(DeskSaleReceipt receipt);
        void SetVisible(bool visible);
    }
}
