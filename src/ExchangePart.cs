/*
 * Holds a pointer to a native part definition; PartPtr returns it, and it stays null when built
 * with the parameterless constructor.
 */
namespace QUADATO.Harness.ImportExport
{
  public class ExchangePart
  {
    private unsafe void* _part;
    private unsafe A3DAsmPartDefinitionData* _partData;
    private ExchangeRepItem _repItem;
    public unsafe ExchangePart()
    {
      _part = null;
      _partData = null;
    }
    public unsafe ExchangePart(void* pPart)
    {
      _part = pPart;
      _partData = null;
    }
    public void Create()
    {
    }
    public unsafe void* PartPtr
    {
      get
      {
        return _part;
      }
    }
  }
}
