/*
 * Resolves the function type for a template id: first from the native template provider, then from
 * an in-memory cache, and otherwise by loading an assembly from base64 DLL content. The cache maps
 * each template id to the type plus a hash of the DLL string, so new DLL content for a known id is
 * reloaded and replaces the entry. The dictionary is locked for each read and write, but loading
 * runs outside the lock, so two callers may load the same id at once and the later write wins.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MinoVel.Core.Common;
using MinoVel.CalcController;
using Unity;
using Beldeno.Tools;
using MinoVel.Entities.Common;
#endregion

namespace MinoVel.Calculator
	{
		class LoadManager
		{
			private readonly INativeTemplateProvider _templateProvider;
			private readonly Dictionary<Guid, FbFuncDesc> _loadedTasks = new Dictionary<Guid, FbFuncDesc>();

			
			public LoadManager(INativeTemplateProvider templatePropvider)
				{
						if(templatePropvider == null)
							 throw new ArgumentNullException("templatePropvider");
					_templateProvider = templatePropvider;
				}

			public static LoadManager Create(IUnityContainer container)
			{
				return new LoadManager(container.Resolve<INativeTemplateProvider>());
			}

			/// <summary>
			/// Returns true with type set on success; on false, type is null and error gives the
			/// reason.
			/// </summary>
			public bool UpdateType(Guid templateId, string dllContent, out Type type, out string error)
			{

				error = null;

				// ищем типы вшитых задач
				Type nativeData = _templateProvider.GetNativbeFb(templateId);
				if (nativeData != null)
				{
					type = nativeData;
					return true;
				}

				// проверяем кэш по ид и по хешу длл
				lock (_loadedTasks)
				{
					FbFuncDesc funcInfo;
					if (_loadedTasks.TryGetValue(templateId, out funcInfo))
					{
						// A mismatch only records an error and falls through to reloading from
						// dllContent, which overwrites the cached entry if the load succeeds.
						if (funcInfo.DllHash == CalcHash(dllContent))
						{
							type = funcInfo.FbType;
							return true;
						}
						else
						{
							error = "не совпадает хеш";
						}
					}
				}

				if (String.IsNullOrEmpty(dllContent))
				{
					// задача не держится в памяти, нужно загрузить шаблон, но нет длл
					type = null;
					error = "Отсутствует DllContent";
					return false;
				}

				// загружаем длл и проверяем, есть ли там нужный тип
				Type fbType = LoadDll(dllContent).FirstOrDefault();
				if (fbType == null)
				{
					type = null;
					error = "В загруженной библиотек не удалось найти нужынй тип";
					return false;
				}

				type = fbType;
				lock (_loadedTasks)
				{
					// кладем в кэш
					_loadedTasks.AddOrUpdate(templateId,
											 new FbFuncDesc
											 {
												 DllHash = CalcHash(dllContent),
												 FbType = fbType
											 });
				}
				return true;
			}

			private IEnumerable<Type> LoadDll(string base64)
			{
				// выцепляем из длл типы
				return Assembly.Load(Convert.FromBase64String(base64))
							   .GetTypes()
							   .Where(t => t.IsPublic && (typeof(IFbFunction).IsAssignableFrom(t)));
			}

			private int CalcHash(string dllContent)
			{
				if (dllContent == null)
					return 0;
				return dllContent.GetHashCode();
			}
		}
	}
