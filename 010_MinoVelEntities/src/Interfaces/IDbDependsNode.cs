namespace MinoVel.Entities.Interfaces
{
    /// <summary>
    /// Запись БД, принадлежащая узлу: столбец NodeId.
    /// </summary>
    public interface IDbDependsNode<TKey>
    {
        TKey NodeId { get; }
    }
}
