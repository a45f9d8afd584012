/*
 * Holds a single Ids string for a values request.
 */
using MinoVel.Entities;
using MinoVel.Entities.Main;



namespace MinoVel.Service.ViewModels.Read
{
    public class ModelForValues
    {
        public string Ids { get; set; }
    }
}
