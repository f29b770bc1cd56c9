/*
 * Holds a pointer to a native representation item; RepItemPtr returns it, and it is null when
 * built with the parameterless constructor.
 */
namespace QUADATO.Harness.ImportExport
{
  public class ExchangeRepItem
  {
    private unsafe void* _repItem;
    private unsafe A3DRiRepresentationItemData* _repItemData;
    public unsafe ExchangeRepItem()
    {
      _repItem = null;
      _repItemData = null;
    }
    public unsafe ExchangeRepItem(void* pRepItem)
    {
      _repItem = pRepItem;
      _repItemData = null;
    }
    public void Create()
    {
    }
    public unsafe void* RepItemPtr
    {
      get
      {
        return _repItem;
      }
    }
  }
}
