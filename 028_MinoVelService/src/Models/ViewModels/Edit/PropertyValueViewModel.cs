/*
 * Flattens a stored property value into a string-valued view model, or wraps a raw string as a
 * fresh value.
 */
using System;
using MinoVel.Infrastructure.Common;

namespace MinoVel.Service.Models.ViewModels.Edit {
  public class PropertyValueViewModel {
    public PropertyValueViewModel() {}
    public PropertyValueViewModel(PropertyValue model) {
      PropertyId = model.PropertyId;
      Value = model.ValueContainer.GetString();
      CreationTime = model.CreationTime;
      Quality = model.Quality;
    }

    /// <summary>
    /// A value built from a bare string gets the current UTC time and GOOD quality, while
    /// PropertyId stays Guid.Empty.
    /// </summary>
    public PropertyValueViewModel(string value) {
      Value = value;
      CreationTime = DateTime.UtcNow;
      Quality = Quality.GOOD;
    }
    public Guid PropertyId { get; set; }
    public string Value { get; set; }
    public DateTime CreationTime { get; set; }
    public Quality Quality { get; set; }
  }
}
