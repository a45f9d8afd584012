/*
 * Request options for tree endpoints; OldClient selects the enveloped response format.
 */
using MinoVel.Service.Models;
using MinoVel.Service.Models.ViewModels;

namespace MinoVel.Service.Services
{
    public class SubscribeTreeArgs
    {
        public bool SubscribeData { get; set; }
        public bool OldClient { get; set; }
    }
}
