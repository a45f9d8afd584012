namespace MinoVel.Entities.Interfaces
{
    /// <summary>
    /// Элемент шаблона, который копируется в экземпляры
    /// </summary>
    public interface ITemplateElement : IHasTemplateId
    {
    }
}
