namespace DynamicObjects
{
  /// <summary>
  /// Argumenty události BeforeSelect
  /// </summary>
  public class BeforeSelectEventArgs
  {
    /// <summary>
    /// Poskytuje možnost dynamicky měnit podmínky selectu
    /// </summary>
    public ISelect Select;

    /// <summary>
    /// Definice selectu
    /// </summary>
    public DObjectDefinition Definition;

    /// <summary>
    /// Pole vrácené z databáze
    /// </summary>
    public string[] Fields;

    /// <summary>
    /// Pokud není null - select vrací tento velmi výsledek
    /// </summary>
    public DObjectList Result;

    /// <summary>
    /// Konstruktor
    /// </summary>
    public BeforeSelectEventArgs(ISelect select,DObjectDefinition definition,string[] fields){Select=select;Definition=definition;Fields=fields;}
  }
}
