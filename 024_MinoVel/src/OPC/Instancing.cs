namespace MinoVel.OPC
{
    /// <summary>
    /// Способ создания экземпляров COM-сервера.
    /// </summary>
    public enum Instancing
    {
        ciInternal
    }
}
