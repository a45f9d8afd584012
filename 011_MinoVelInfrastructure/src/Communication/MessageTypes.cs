/*
 * String constants that name the message types exchanged, covering liveness, subscriptions,
 * property value changes, server and data requests, node changes, events, publishing and tree
 * retrieval.
 */
namespace MinoVel.Infrastructure.Communication
{
	public class MessageTypes
	{
		public MessageTypes()
		{
		}

		/// <summary>
		/// Each constant's value equals its own identifier, so the string that travels matches the
		/// name used in code.
		/// </summary>
		public const string AliveMessage = "AliveMessage";
		
		/// <summary>
		/// Request and answer names pair by a Response suffix, as in Subscribe and
		/// SubscribeResponse or GetTree and GetTreeResponse.
		/// </summary>
		public const string Subscribe = "Subscribe"; 
		public const string SubscribeResponse = "SubscribeResponse";
		public const string Unsubscribe = "Unsubscribe";

		public const string PropertyValueChanged = "PropertyValueChanged";
		public const string PropertiesValueChangedRequest = "PropertiesValueChangedRequest";
		
		public const string ServerRequest = "ServerRequest";
		public const string ServerResponse = "ServerResponse";
		public const string DataRequest = "DataRequest";

		public const string NodesChanged = "NodesChanged";
		public const string ChangeNodesRequest = "ChangeNodesRequest";
		public const string CheckSubscribe = "CheckSubscribe";

		public const string StateChanged = "StateChanged";

		public const string EventsRegisterRequest = "EventsRegisterRequest";
		public const string EventsRequest = "EventsRequest";
		public const string EventsOccurred = "EventsOccurred";

		public const string Publish = "Publish";
		public const string Unpublish = "Unpublish";

		public const string GetPublishedRequest = "GetPublishedRequest";

		public const string KillMe = "KillMe";

		public const string GetTree = "GetTree";
		public const string GetTreeResponse = "GetTreeResponse";
	}
}
