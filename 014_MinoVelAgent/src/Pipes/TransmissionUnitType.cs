namespace MinoVel.Agent.Pipes
{
    public enum TransmissionUnitType
    {
        Log,
        Settings,
        ComponentsInfo
    }
}
