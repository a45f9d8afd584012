namespace MinoVel.Infrastructure.Interfaces
{
    /// <summary>
    /// Компонент поставщика, который хранит дерево объектов и отвечает на запросы к нему по шине.
    /// </summary>
    public interface ITreeSupplierComponent : ISupplierComponent
    {
    }
}
