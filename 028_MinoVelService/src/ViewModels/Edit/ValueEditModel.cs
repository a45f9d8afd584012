/*
 * Carries a new value, as text, for the property with the given id.
 */
using System;
using MinoVel.Entities;
using MinoVel.Entities.Main;



namespace MinoVel.Service.ViewModels.Edit
{
    public class ValueEditModel
    {
        public Guid PropertyId { get; set; }
        public string Value { get; set; }
    }
}
