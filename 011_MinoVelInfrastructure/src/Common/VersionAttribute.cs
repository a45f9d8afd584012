using System;

namespace MinoVel.Infrastructure.Common
{
	/// <summary>
	/// Атрибут выдающий версию обьекта
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class VersionAttribute : Attribute
	{
        /// <summary>
        /// Shared by every VersionAttribute built without a valid attributeId.
        /// </summary>
        private static Guid _defaultId = new Guid("D8E394B3-33A9-4D88-888E-12F31CF5AFA6");

        private Guid? _attributeId;

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="version"></param>
		/// <param name="attributeId">ID атрибута</param>
		/// <returns></returns>
		public VersionAttribute(string version, string attributeId = null)
		{
		    Guid res;
		    // A null, empty or unparsable attributeId is ignored without error, and AttributeId
		    // then returns the shared default id.
		    if (!string.IsNullOrEmpty(attributeId) && Guid.TryParse(attributeId, out res))
		    {
		        _attributeId = res;
		    }

		    Version = version;
		}

		/// <summary>
		/// Версия в строковом виде
		/// </summary>
		public string Version { get; private set; }

        /// <summary>
        /// ID атрибута. Этот ID отвечает за то что в коде создавать аттрибут или нет при изменении версии.
        /// Если разработчик заметил что на него повлияет изменения версии но проблем бы не было, он может задать тот же ID атрибута и создавать атрибут не будет необходимости.  
        /// </summary>
        public Guid AttributeId { get {  return _attributeId ?? _defaultId; } }
	}
}
