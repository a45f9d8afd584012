/*
 * Builds the fixed catalogue of built-in node templates and Fb task templates as in-memory object
 * graphs, and registers this instance as their provider. Every getter creates new NodeTemplate,
 * NodePropertyTemplate and TagTemplate objects from literal Guid ids, so calls are independent,
 * need no particular order and return equal ids each time. GetObjectTemplates joins the five base
 * templates with the nine from GetPrefTemplates. GetFbTemplates finds NativeTask subclasses by
 * reflection and turns each one into an FbTemplate, and GetAllTemplates concatenates both lists.
 * The only state shared between methods is _fldTemplateId, which ties the folder template to the
 * folder instances nested in the supplier template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MinoVel.Core.Common;
using MinoVel.Entities.Common;
using MinoVel.Entities.Main;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Interfaces;
using MinoVel.Infrastructure.Value;
using MinoVel.Templates.Fb;
using Unity;

namespace MinoVel.Templates
{
	/// <summary>
	/// Встроенные шаблоны
	/// </summary>
	public class NativeTemplates : INativeTemplateProvider, ISupplierCoreRegistrator
	{
		/// <summary>
		/// Id of the folder template, kept in a field because two places need exactly the same
		/// value. GetFolderTemplate uses it as the template's own Id, and every folder
		/// NodeTemplateInstance under GetSupplierTemplate points to it through OriginalTemplateId.
		/// Editing it here moves both sides together, while writing a different literal in either
		/// place would break that link.
		/// </summary>
		private readonly Guid _fldTemplateId = new Guid ("5E734C81-FAE8-456A-86B7-6D767FEFECA0");

		#region Базовые шаблоны
		/// <summary>
		/// Returns a plain folder template with an id, a name, an icon and a version, and no tags,
		/// properties or children.
		/// </summary>
		public NodeTemplate GetFolderTemplate ()
		{
			// A new object is created on each call, so a caller may change the returned template
			// without affecting what later calls return.
			var result = new NodeTemplate
			{
				Id = _fldTemplateId,
				DisplayName = "Шаблон папки",
				TemplatedIconContent = "icon://folder",
				Version = "1.0",
				NativeTemplate = true
			};

			return result;
		}

		/// <summary>
		/// The object base template carries only the "$Object" tag and no property templates, so
		/// anything more specific has to add its own properties.
		/// </summary>
		public NodeTemplate GetObjectBaseTemplate ()
		{
			var result = new NodeTemplate
			{
				Id = new Guid ("52D8010D-81CD-4256-97C9-A1C16115DFBF"),
				DisplayName = "Шаблон объекта",
				TemplatedIconContent = "icon://file",
				TagTemplates = new[] { new TagTemplate ( new Guid ("30E75958-C0D7-41B6-9DFB-A7571DFE8EF2"), "$Object" ) },
				Version = "1.0",
				NativeTemplate = true
			};

			return result;
		}

		/// <summary>
		/// Channel base template tagged "$Channel". That same string is the value the supplier's
		/// Каналы folder lists under AllowedChidrenTypes, so the two are matched by text.
		/// </summary>
		public NodeTemplate GetChannelBaseTemplate ()
		{
			// The header is built first and PropertyTemplates is assigned afterwards. This gives
			// the same result as setting it inside the initializer, since nothing reads the object
			// in between.
			var result = new NodeTemplate
			{
				Id = new Guid ("F4B9A75C-8F22-40F9-BC97-C2DEAA0D2BBE"),
				DisplayName = "Шаблон канала",
				TemplatedIconContent = "icon://file",
				Version = "1.0",
				TagTemplates = new[] { new TagTemplate ( new Guid ("9832AB7D-B241-400B-B248-910AEF5809F7"), "$Channel" ) },
				NativeTemplate = true
			};

			// Sixteen property templates, each with its own Id and one tag whose name is the key a
			// consumer looks the property up by, for example "DriverName" or "Channel.IsOpened".
			// All of them use EUpdateValueMode.IfNotOverride. Flags start as Create(false), so
			// "Включен" and "Порт открыт" are off, and the source, variable and event counts and
			// rates start at Create(0).
			result.PropertyTemplates = new[]
			{
				new NodePropertyTemplate
				{
					// Each entry sets Id, DisplayName, PropertyDataType, ValueContainer,
					// UpdateValueMode and TagTemplates. DisplayName is user-facing Russian text,
					// while the tag name is the identifier-style key, so only the tag name should
					// be relied on in code.
					Id = new Guid ("{7BA7EB24-C0FD-4B3D-B515-DC0C9B1F8E6C}"),
					DisplayName = "Команда",
					PropertyDataType = EDataType.Object,
					ValueContainer = ValueContainer.CreateDefault (EDataType.String),
					UpdateValueMode = EUpdateValueMode.IfNotOverride,
					TagTemplates =
						new[]
						{
							new TagTemplate ( new Guid ( "{488D6298-6373-4B5C-AEF6-EDF7E65E446A}" ), "ChannelCommand" )
						}
				},
				new NodePropertyTemplate
				{
					Id = new Guid ("{C2D160CD-B925-4016-929F-5E0073C17C23}"),
					DisplayName = "Описание источника",
					PropertyDataType = EDataType.Object,
					ValueContainer = ValueContainer.CreateDefault (EDataType.String),
					UpdateValueMode = EUpdateValueMode.IfNotOverride,
					TagTemplates =
						new[]
						{
							new TagTemplate ( new Guid ( "{C0953AC9-60DC-49B5-98A0-053EF2814C50}" ), "ChannelSourceDescription" )
						}
				},
				new NodePropertyTemplate
				{
					Id = new Guid ("{B34859E7-A3C9-49AA-A073-E5B2FEA7C46A}"),
					DisplayName = "Логика канала",
					PropertyDataType = EDataType.File,
					ValueContainer = ValueContainer.CreateDefault (EDataType.String),
					UpdateValueMode = EUpdateValueMode.IfNotOverride,
					TagTemplates =
						new[]
						{
							new TagTemplate ( new Guid ( "{78DC6B8C-F522-4B1D-B3EE-EB3106E050E3}" ), "ChannelLogics" )
						}
				},
				new NodePropertyTemplate
				{
					Id = new Guid ("{8B712EB2-C60D-44D2-8FCF-E58A743328FF}"),
					DisplayName = "Название драйвера",
					PropertyDataType = EDataType.String,
					ValueContainer = ValueContainer.CreateDefault (EDataType.String),
					UpdateValueMode = EUpdateValueMode.IfNotOverride,
					TagTemplates =
						new[]
						{
							new TagTemplate ( new Guid ( "{C4A2095F-4B07-46B4-B45A-0C69C94E7954}" ), "DriverName" )
						}
				},
				new NodePropertyTemplate
				{
					Id = new Guid ("{3711BD99-EC03-4432-A358-9302B9466110}"),
					DisplayName = "Версия драйвера",
					PropertyDataType = EDataType.String,
					ValueContainer = ValueContainer.CreateDefault (EDataType.String),
					UpdateValueMode = EUpdateValueMode.IfNotOverride,
					TagTemplates =
						new[]
						{
							new TagTemplate ( new Guid ( "{BBFF1F1A-D27A-4F6C-9246-DCFC1B1ED6FE}" ), "DriverVersion" )
						}
				},
				new NodePropertyTemplate
				{
					Id = new Guid ("{A81BEDDA-8B1C-4ED8-8F79-15E6C11B481C}"),
					DisplayName = "Включен",
					PropertyDataType = EDataType.Boolean,
					ValueContainer = ValueContainer.Create(false),
					UpdateValueMode = EUpdateValueMode.IfNotOverride,
					TagTemplates =
						new[]
						{
							new TagTemplate ( new Guid ( "{AB8440CF-813A-4E2D-BCE5-1E1888660BFD}" ), "Enable" )
						}
				},
                new NodePropertyTemplate
				{
					Id = new Guid ("{AC714B17-BCD1-4FF9-A35C-5752839999EB}"),
					DisplayName = "Состояние работы канала",
					PropertyDataType = EDataType.Int32,
					ValueContainer = ValueContainer.CreateDefault (EDataType.String),
					UpdateValueMode = EUpdateValueMode.IfNotOverride,
					TagTemplates =
						new[]
						{
							new TagTemplate ( new Guid ( "{736F2921-5CF3-4FD4-9D16-C214B6DECA16}" ), "DriverState" )
						}
				},
				new NodePropertyTemplate
				{
					Id = new Guid ("{508C2075-388D-44CF-BAE7-9E167C68271F}"),
					DisplayName = "Количество источников",
					PropertyDataType = EDataType.Int32,
					ValueContainer = ValueContainer.Create(0),
					UpdateValueMode = EUpdateValueMode.IfNotOverride,
					TagTemplates =
						new[]
						{
							new TagTemplate ( new Guid ( "{A15A1A94-1016-4C9C-BE47-18FEBC84832B}" ), "SourceCount" )
						}
				},
				new NodePropertyTemplate
				{
					Id = new Guid ("{A2937A81-130C-4948-B188-A79B7D956A38}"),
					DisplayName = "Общее количество СП",
					PropertyDataType = EDataType.Int32,
					ValueContainer = ValueContainer.Create(0),
					UpdateValueMode = EUpdateValueMode.IfNotOverride,
					TagTemplates =
						new[]
						{
							new TagTemplate ( new Guid ( "{23C4D761-00E4-478F-BE26-C9DA0D07493E}" ), "NetworkVarCount" )
						}
				},
				new NodePropertyTemplate
				{
					Id = new Guid ("{8F087E79-602F-42E2-ADDA-C5A1DE48382F}"),
					DisplayName = "Количество опрашиваемых СП",
					PropertyDataType = EDataType.Int32,
					ValueContainer = ValueContainer.Create(0),
					UpdateValueMode = EUpdateValueMode.IfNotOverride,
					TagTemplates =
						new[]
						{
							new TagTemplate ( new Guid ( "{81C4D55F-DFBB-46F8-9A64-780C2DC1F737}" ), "UsedNetworkVarCount" )
						}
				},
				new NodePropertyTemplate
				{
					Id = new Guid ("{D0CCF619-AE4A-4755-9B00-EED60B45EC75}"),
					DisplayName = "Счётчик событий",
					PropertyDataType = EDataType.Int32,
					ValueContainer = ValueContainer.Create(0),
					UpdateValueMode = EUpdateValueMode.IfNotOverride,
					TagTemplates =
						new[]
						{
							new TagTemplate ( new Guid ( "{F362CB10-54DD-46EC-ADC8-2BB91A0EAD60}" ), "EventCount" )
						}
				},
				new NodePropertyTemplate
				{
					Id = new Guid ("{E213703A-9874-495D-B278-D233C48D774C}"),
					DisplayName = "Средняя скорость возникновения событий, событие/сек",
					PropertyDataType = EDataType.Int32,
					ValueContainer = ValueContainer.Create(0),
					UpdateValueMode = EUpdateValueMode.IfNotOverride,
					TagTemplates =
						new[]
						{
							new TagTemplate ( new Guid ( "{0688A0A2-52F7-449F-86AB-BDCBD79F0430}" ), "AverageRateEvent" )
						}
				},
				new NodePropertyTemplate
				{
					Id = new Guid ("{D210A2E4-D4CF-4850-966A-3F5430699524}"),
					DisplayName = "Мгновенная скорость возникновения событий, событие/сек",
					PropertyDataType = EDataType.Int32,
					ValueContainer = ValueContainer.Create(0),
					UpdateValueMode = EUpdateValueMode.IfNotOverride,
					TagTemplates =
						new[]
						{
							new TagTemplate ( new Guid ( "{EC319578-DF00-4478-81AA-1E4987D4B0EB}" ), "RateEvent" )
						}
				},
				new NodePropertyTemplate
				{
					Id = new Guid ("{6D349A6A-8F3B-42A5-881C-89A92C101646}"),
					PropertyDataType = EDataType.Int32,
					ValueContainer = ValueContainer.Create(0),
					UpdateValueMode = EUpdateValueMode.IfNotOverride,
					DisplayName = "Уровень отладки",
					TagTemplates =
						new[]
						{
							new TagTemplate ( new Guid ( "{EC319578-DF00-4478-81AA-1E4987D4B0EB}" ), "DebugLevel" )
						}
				},
				new NodePropertyTemplate
				{
					Id = new Guid ("{7A0BF88F-BF40-4287-848D-D00AFC174A64}"),
					DisplayName = "Последняя ошибка",
					ValueContainer = ValueContainer.CreateDefault (EDataType.String),
					UpdateValueMode = EUpdateValueMode.IfNotOverride,
					PropertyDataType = EDataType.String,
					TagTemplates = new[] { new TagTemplate ( new Guid ( "{B845F0A3-DFC0-4F39-AA66-81CFCB444F77}" ), "Channel.Error" ) }
				},
				new NodePropertyTemplate
				{
					Id = new Guid ("{8AAE49EF-B271-429C-A7EC-DC2B95818667}"),
					DisplayName = "Порт открыт",
					PropertyDataType = EDataType.Boolean,
					ValueContainer = ValueContainer.Create(false),
					UpdateValueMode = EUpdateValueMode.IfNotOverride,
					TagTemplates = new[] { new TagTemplate ( new Guid ( "{9CD2745C-273F-46CE-8CAF-235C5A5F8CFF}" ), "Channel.IsOpened" ) }
				}
			};

			// The returned template owns every array created above, and no array is shared with
			// another template or with another call.
			return result;
		}

		/// <summary>
		/// User template tagged "$User", with version "1.2" where the other templates here use
		/// "1.0". Its ten properties hold account and personal data as strings, plus an Enable
		/// flag.
		/// </summary>
		public NodeTemplate GetUserTempalte ()
		{
			// The whole graph, including PropertyTemplates, is set in a single object initializer
			// rather than assigned afterwards as in the channel template. Both forms produce the
			// same object.
			var result = new NodeTemplate
			{
				Id = new Guid ("{9DA608EC-3B76-4F34-9D40-B552CB8432AB}"),
				DisplayName = "Шаблон пользователя",
				TemplatedIconContent = "icon://user",
				Version = "1.2",
				TagTemplates = new[] { new TagTemplate ( new Guid ( "{F0A299D0-6B6F-488E-A016-AB35C56C999E}" ), "$User" ) },
				NativeTemplate = true,

				PropertyTemplates = new[]
					{
						new NodePropertyTemplate { Id = new Guid ("{989049BE-07BB-4A17-A64C-09E8A7AF85FE}"),
							DisplayName = "Логин",
							PropertyDataType = EDataType.String,
							ValueContainer = ValueContainer.CreateDefault (EDataType.String),
							UpdateValueMode = EUpdateValueMode.IfNotOverride,
							TagTemplates = new[] { new TagTemplate ( new Guid ( "{EC319578-DF00-4478-81AA-1E4987D4B0EB}" ), "$Login" ) } },

						new NodePropertyTemplate { Id = new Guid ("{57D136E3-EA7D-40B9-8F79-74C7ACDA20C1}"),
							DisplayName = "Пароль",
							PropertyDataType = EDataType.String,
							ValueContainer = ValueContainer.CreateDefault (EDataType.String),
							UpdateValueMode = EUpdateValueMode.IfNotOverride,
							TagTemplates = new[] { new TagTemplate ( new Guid ( "{9733267C-D7A3-4A1A-8182-AC81DBBC107C}" ), "$Password" ) } },

						new NodePropertyTemplate { Id = new Guid ("93C42871-8C10-4420-868B-57E4A9090C5D"),
							DisplayName = "Почта",
							PropertyDataType = EDataType.String,
							ValueContainer = ValueContainer.CreateDefault (EDataType.String),
							UpdateValueMode = EUpdateValueMode.IfNotOverride,
							TagTemplates = new[] { new TagTemplate ( new Guid ( "5434EE49-A9BF-448C-A3E4-D3C77F395E4B" ), "$Mail" ) } },

						new NodePropertyTemplate { Id = new Guid ("{69671B13-40BF-4DA0-B4D2-155FC9BAFF0F}"),
							DisplayName = "Имя",
							PropertyDataType = EDataType.String,
							ValueContainer = ValueContainer.CreateDefault (EDataType.String),
							UpdateValueMode = EUpdateValueMode.IfNotOverride,
							TagTemplates = new[] { new TagTemplate ( new Guid ( "{79F20C3D-2916-45A1-9E3F-5A6A11ADDB1D}" ), "FirstName" ) } },

						new NodePropertyTemplate { Id = new Guid ("{BE67862D-E92B-4FE4-B9BE-B85816FB2545}"),
							DisplayName = "Фамилия",
							PropertyDataType = EDataType.String,
							ValueContainer = ValueContainer.CreateDefault (EDataType.String),
							UpdateValueMode = EUpdateValueMode.IfNotOverride,
							TagTemplates = new[] { new TagTemplate ( new Guid ( "{F0C9327F-682B-4818-A243-163CE484F27D}" ), "$Surname" ) } },

						new NodePropertyTemplate { Id = new Guid ("{825FD39A-761F-4ADE-90C3-A2D774C330D1}"),
							DisplayName = "Отчество",
							PropertyDataType = EDataType.String,
							ValueContainer = ValueContainer.CreateDefault (EDataType.String),
							UpdateValueMode = EUpdateValueMode.IfNotOverride,
							TagTemplates = new[] { new TagTemplate ( new Guid ( "{B33F1244-9715-48FB-A166-39787C87C52D}" ), "$Patronymic" ) } },

						new NodePropertyTemplate { Id = new Guid ("{F0C40A88-7ED9-45A5-9258-E6843EEC19E3}"),
							DisplayName = "Группы",
							PropertyDataType = EDataType.String,
							ValueContainer = ValueContainer.CreateDefault (EDataType.String),
							UpdateValueMode = EUpdateValueMode.IfNotOverride,
							TagTemplates = new[] { new TagTemplate ( new Guid ( "{F86E01C6-F43E-465B-A63F-5368D416178F}" ), "GroupProp" ) } },

						new NodePropertyTemplate { Id = new Guid ("D9980641-5215-4362-98E6-1762234A2836"),
							DisplayName = "Включен",
							PropertyDataType = EDataType.Boolean,
							ValueContainer = ValueContainer.Create(true),
							UpdateValueMode = EUpdateValueMode.IfNotOverride,
							TagTemplates = new[] { new TagTemplate ( new Guid ( "6A7FF320-FDE3-446F-9E1E-66B6685B00C7" ), "Enable" ) } },

						new NodePropertyTemplate { Id = new Guid ("17F551F5-469F-4AE1-8F74-DFAD7AB030F8"),
							DisplayName = "Должность",
							PropertyDataType = EDataType.String,
							ValueContainer = ValueContainer.CreateDefault (EDataType.String),
							UpdateValueMode = EUpdateValueMode.IfNotOverride,
							TagTemplates = new[] { new TagTemplate ( new Guid ( "475A54F8-4A4F-4B92-8E06-348DC80DD70E" ), "Position" ) } },

						new NodePropertyTemplate { Id = new Guid ("B63E30D6-5E6A-4A18-B455-C381CF2BB552"),
							DisplayName = "Отдел",
							PropertyDataType = EDataType.String,
							ValueContainer = ValueContainer.CreateDefault (EDataType.String),
							UpdateValueMode = EUpdateValueMode.IfNotOverride,
							TagTemplates = new[] { new TagTemplate ( new Guid ( "D3AD66FB-7057-41B0-BCA5-113B4248E336" ), "Department" ) } }
					}
			};

			// New users start enabled, because their "Enable" property defaults to Create(true).
			// The channel template's property with the same tag name defaults to false instead, so
			// the two templates must not be assumed to share defaults.
			return result;
		}

		/// <summary>
		/// Group template with an id and the tag "$UserGroup" but no properties. The string
		/// "$UserGroup" is also the AllowedChidrenTypes value on the Группы folder inside the
		/// supplier template, so changing one without the other breaks that textual match.
		/// </summary>
		public NodeTemplate GetUserGroupTemplate ()
		{
			var result = new NodeTemplate
			{
				Id = new Guid ("{4259D226-4CB9-4253-B0DE-2F204B86F18B}"),
				DisplayName = "Шаблон группы",
				TemplatedIconContent = "icon://userGroup",
				Version = "1.0",
				NativeTemplate = true,
				TagTemplates = new[] { new TagTemplate ( new Guid ( "{57E2B02E-F833-4F66-9A85-0F8F084E5AB3}" ), "$UserGroup" ) }
			};

			return result;
		}
		#endregion

		#region Префы

		/// <summary>
		/// Node template tagged "$Manager" and carrying no properties. It is private and reached
		/// only through GetPrefTemplates.
		/// </summary>
		private NodeTemplate GetNodeTemplate ()
		{
			var result = new NodeTemplate
			{
				Id = new Guid ("65114E46-F17B-4FC7-8362-CEC65391DDE4"),
				DisplayName = "Шаблон узла",
				TemplatedIconContent = "icon://laptop",
				Version = "1.0",
				NativeTemplate = true,
				TagTemplates = new[] { new TagTemplate ( new Guid ( "6D9494B0-B562-476A-B4A1-8A1EDB085C64" ), "$Manager" ) }
			};

			return result;
		}

		/// <summary>
		/// Supplier template with three string-typed statistics properties and a fixed tree of
		/// folder instances. The property defaults are display strings that include units ("0 Мб",
		/// "0 соб/сек"), so they are text rather than numbers, and none of these entries sets
		/// UpdateValueMode.
		/// </summary>
		private NodeTemplate GetSupplierTemplate ()
		{
			var result = new NodeTemplate
			{
				Id = new Guid ("{F63A674A-7498-4E3E-8222-CD2DADEDDB70}"),
				DisplayName = "Шаблон поставщика",
				TemplatedIconContent = "icon://supplier",
				Version = "1.0",
				NativeTemplate = true,
				TagTemplates = new[] { new TagTemplate ( new Guid ( "387D31DD-58D1-4DB6-AA5B-9533FDFF9444" ), "$Supplier" ) },
				PropertyTemplates =
					new[]
					{
						new NodePropertyTemplate { Id = new Guid ("740FD068-AB62-4613-B974-1928DAEDEAB5"),
							DisplayName = "Выделенная память",
							ValueContainer = ValueContainer.Create("0 Мб"),
							PropertyDataType = EDataType.String,
							TagTemplates =
								new[]
								{
									new TagTemplate ( new Guid ( "19D227AA-91B2-4A7B-8DA8-A56DE879DECC" ), "AllocatedMemory" )
								}
						},

						new NodePropertyTemplate { Id = new Guid ("208CFD06-7161-4B41-AD38-F6D800744DF9"),
							DisplayName = "Скорость генерации данных",
							ValueContainer = ValueContainer.Create("0 соб/сек" ),
							PropertyDataType = EDataType.String,
							TagTemplates =
								new[]
								{
									new TagTemplate ( new Guid ( "EE4E80AD-820A-4C12-A3C9-1675C5F1B12B" ), "DataGenerateRate" )
								}

						},

						new NodePropertyTemplate { Id = new Guid ("C3E04E93-A40D-4D34-BAEC-CC7813276B38" ),
							DisplayName = "Скорость получения данных",
							ValueContainer = ValueContainer.Create("0 соб/сек" ),
							PropertyDataType = EDataType.String,
							TagTemplates =
								new[]
								{
									new TagTemplate ( new Guid ( "94229D8F-B583-4908-9520-A85983B3A982" ), "DataReceiveRate" )
								}
						},
					},

				Children = new[]
					{
						new NodeTemplateInstance
						{
							// Folder tree under a supplier: Сервера, Компоненты, Объекты and
							// Каналы; Безопасность, holding Пользователи and Группы; and Шаблоны,
							// holding three template folders. Every instance sets
							// OriginalTemplateId to _fldTemplateId, marking it as an instance of
							// the folder template, and has its own fixed Id and a tag naming its
							// role, such as "$ChannelFolder".
							Id = new Guid ("BB0B2343-4B0F-48CE-A8DE-46031534EFEF"),
							OriginalTemplateId = _fldTemplateId,
							DisplayName = "Сервера",
							TemplatedIconContent = "icon://folder",
							TagTemplates =
								new[]
								{
									new TagTemplate ( new Guid ( "CD7E386D-09C3-461D-BBDD-B09AF73EAA51" ), "$ServerFolder" )
								}
						},
						new NodeTemplateInstance
						{
							Id = new Guid ("3B4C0363-CF6A-4D2B-897B-D96A2683148F"),
							OriginalTemplateId = _fldTemplateId,
							DisplayName = "Компоненты",
							TemplatedIconContent = "icon://folder",
							TagTemplates =
								new[]
								{
									new TagTemplate ( new Guid ( "AA98F900-BDCE-433D-9B0D-F66CD6199022" ), "ComponentFolder" )
								}
						},
						new NodeTemplateInstance
						{
							Id = new Guid ("309496F8-670C-42A7-A2D1-2729DE6EA63E"),
							OriginalTemplateId = _fldTemplateId,
							DisplayName = "Объекты",
							TemplatedIconContent = "icon://folder",
							TagTemplates =
								new[]
								{
									new TagTemplate ( new Guid ( "6F09D62A-74F2-4E37-B922-639B5C0C1F25" ), "$ObjectFolder" )
								}
						},
						new NodeTemplateInstance
						{
							Id = new Guid ("CB19FF01-CADF-473A-AED8-79D46CFC8D16"),
							OriginalTemplateId = _fldTemplateId,
							DisplayName = "Каналы",
							TemplatedIconContent = "icon://folder",
							TagTemplates =
								new[]
								{
									new TagTemplate ( new Guid ( "1DA30252-BD15-4F19-BEB0-C6D77555A891" ), "$ChannelFolder" )
								},
							AttributeTemplates =
								new[]
								{
									new AttributeTemplate ( new Guid ( "1F27B51C-575E-4F33-A81E-FAD368825F36" ), "AllowedChidrenTypes", "$Channel" )
								}
						},
						new NodeTemplateInstance
						{
							Id = new Guid ("78EBA034-A3ED-40D4-AE06-2341C4B78336"),
							OriginalTemplateId = _fldTemplateId,
							DisplayName = "Безопасность",
							TagTemplates =
								new[]
								{
									new TagTemplate ( new Guid ( "6095BE39-11CC-4004-A97A-1A167D269CCC" ), "$SecurityFolder" )
								},
							TemplatedIconContent = "icon://folder",
							Children =
								new[]
								{
									new NodeTemplateInstance
									{
										// Folders that restrict their content carry an
										// AllowedChidrenTypes attribute whose value is a type tag
										// name: Каналы lists "$Channel", Пользователи "$User" and
										// Группы "$UserGroup". These are the same strings used as
										// tag names by GetChannelBaseTemplate, GetUserTempalte and
										// GetUserGroupTemplate. The link is by text only, so a
										// renamed tag must be renamed here too. The other folders
										// in this tree carry no such attribute.
										Id = new Guid ("EECCB8FE-EF29-4BED-84BB-54475FBEFF8B"),
										DisplayName = "Пользователи",
										OriginalTemplateId = _fldTemplateId,
										TemplatedIconContent = "icon://folder",
										TagTemplates =
											new[]
											{
												new TagTemplate ( new Guid ( "E31510D8-C580-4426-B408-CF6897C03B8C" ), "$UserFolder" )
											},
										AttributeTemplates =
											new[]
											{
												new AttributeTemplate ( new Guid ( "1F27B51C-575E-4F33-A81E-FAD368825F36" ), "AllowedChidrenTypes", "$User" )
											}
									},
									new NodeTemplateInstance
									{
										Id = new Guid ("164D23FE-9508-4025-9200-5BBE5EFDE157"),
										DisplayName = "Группы",
										OriginalTemplateId = _fldTemplateId,
										TemplatedIconContent = "icon://folder",
										TagTemplates =
											new[]
											{
												new TagTemplate ( new Guid ( "17296997-E842-46BF-876D-1F4B8BF8E010" ), "$UserGroupFolder" )
											},
										AttributeTemplates =
											new[]
											{
												new AttributeTemplate ( new Guid ( "20B13131-8E7A-4B82-92AA-A21554237889" ), "AllowedChidrenTypes", "$UserGroup" )
											}
									}
								}
						},

						new NodeTemplateInstance
						{
							Id = new Guid ("8F8BB8D9-08FC-453F-AAE6-67C663198655"),
							DisplayName = "Шаблоны",
							OriginalTemplateId = _fldTemplateId,
							TemplatedIconContent = "icon://folder",
							TagTemplates =
								new[]
								{
									new TagTemplate ( new Guid ( "6E2416CC-5F54-4954-BE95-8CD8FB586172" ), "$TemplateFolder" )
								},
							Children =
								new[]
								{
									new NodeTemplateInstance
									{
										// The three template folders are tagged
										// "$TemplatePresFolder", "$TemplateFbFolder" and
										// "$TemplateObjFolder". Unlike the Безопасность children,
										// they have no AllowedChidrenTypes attribute.
										Id = new Guid ("E996BBA9-28C5-4311-95E1-EC924B081113"),
										DisplayName = "Шаблоны представлений",
										OriginalTemplateId = _fldTemplateId,
										TemplatedIconContent = "icon://folder",
										TagTemplates =
											new[]
											{
												new TagTemplate ( new Guid ( "4A5B52ED-D24E-42A8-9571-4FE576483DA6" ), "$TemplatePresFolder" )
											}
									},
									new NodeTemplateInstance
									{
										Id = new Guid ("C099BEDF-622B-4FCA-9DAB-F59761DCBF21"),
										DisplayName = "Шаблоны ФБ",
										OriginalTemplateId = _fldTemplateId,
										TemplatedIconContent = "icon://folder",
										TagTemplates =
											new[]
											{
												new TagTemplate ( new Guid ( "BF7DB0B9-BCF7-4AC7-BB2C-730B9B3D71C5" ), "$TemplateFbFolder" )
											}
									},
									new NodeTemplateInstance
									{
										Id = new Guid ("22D5FF29-593E-4C8E-A0CA-9DADA9F64D4E"),
										DisplayName = "Шаблоны объектов",
										OriginalTemplateId = _fldTemplateId,
										TemplatedIconContent = "icon://folder",
										TagTemplates =
											new[]
											{
												new TagTemplate ( new Guid ( "97D69084-8A02-4F12-B569-8D221D456B06" ), "$TemplateObjFolder" )
											}
									}
								}
						}
					}

			};

			// Instances nest by array, so the tree is fixed at two folder levels below the
			// supplier: the top-level children and one level of grandchildren.
			return result;
		}

		/// <summary>
		/// Calculator template tagged "$SettingCalc", holding four property templates.
		/// </summary>
		private NodeTemplate GetCalculatorTemplate ()
		{
			var result = new NodeTemplate
			{
				Id = new Guid ("8337985E-94B9-403E-9963-BF7091F29679"),
				DisplayName = "Шаблон вычислителя",
				TemplatedIconContent = "icon://settings",
				Version = "1.0",
				NativeTemplate = true,
				TagTemplates = new[] { new TagTemplate ( new Guid ( "1ECA1C69-2FB5-41CD-843D-DC6E5EC0D899" ), "$SettingCalc" ) }
			};

			// Only "Уровень отладки" gets an initial value, 0. The three string entries leave
			// ValueContainer unset, so their starting value depends on NodePropertyTemplate's own
			// default.
			result.PropertyTemplates = new[]
			{
				new NodePropertyTemplate
				{
					Id = new Guid ("826C649E-F1BD-4085-B51F-B430AD49B450"),
					PropertyDataType = EDataType.String,
					DisplayName = "Список задач",
					TagTemplates = new[] { new TagTemplate ( new Guid ("3F92EA4E-1B2D-42A5-B72C-D95440F7C1F9" ), "TaskList" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("504DD995-EA96-4AAE-A6B5-977C19E5BDA8"),
					PropertyDataType = EDataType.String,
					DisplayName = "Посчитанные значения",
					TagTemplates = new[] { new TagTemplate ( new Guid ("0B443308-3BC6-46B3-8372-890D28E48D75" ), "ComputedValues" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("994B2128-2B3D-4003-8BE7-E40A8DE6B6D2"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Уровень отладки",
					ValueContainer = ValueContainer.Create(0),
					TagTemplates = new[] { new TagTemplate ( new Guid ("25489A88-B9E8-4413-8CF0-709E9A8C2B60" ), "DebugLevel" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("9539FC9E-531E-4470-9CE4-D43F967E8931"),
					DisplayName = "Данные",
					PropertyDataType = EDataType.String,
					TagTemplates = new[] { new TagTemplate ( new Guid ("4A85F6A2-A755-411D-9618-4A6A1839DFFB" ), "Data" ) }
				}
			};

			return result;
		}

		/// <summary>
		/// Archive settings template tagged "$SettingArch". It holds five Int32 settings with
		/// defaults, followed by seven statistics entries that have no starting value.
		/// </summary>
		private NodeTemplate GetArchivatorTemplate ()
		{
			var result = new NodeTemplate
			{
				Id = new Guid ("E6D32308-6B7E-4712-B412-AA669AD99775"),
				DisplayName = "Шаблон дерева",
				TemplatedIconContent = "icon://settings",
				Version = "1.0",
				NativeTemplate = true,
				TagTemplates = new[] { new TagTemplate ( new Guid ( "D701D5B5-3DCC-4FD5-8A25-F3040B592D3E" ), "$SettingArch" ) }
			};

			result.PropertyTemplates = new[]
			{
				new NodePropertyTemplate
				{
					// The defaults are plain Int32 values, and their units appear only in
					// DisplayName: retention 30 days, cleanup period 12 hours, database write
					// interval 30 seconds, at most 1000000 records per property, and a 1000 ms
					// jitter filter. A consumer must therefore know which unit each entry uses;
					// for example, a 12-hour period means two cleanup periods per day (24 / 12 =
					// 2).
					Id = new Guid ("BDE5E4BC-6423-43C3-8A64-5E429FC15025"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Период хранения архивов, дней",
					ValueContainer = ValueContainer.Create(30),
					TagTemplates = new[] { new TagTemplate ( new Guid ("D9648E40-61CC-47C6-986D-0B59744296DC" ), "ArchPeriod" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("A989F480-D857-4ECB-9F02-A8C53AF6B99B"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Период очистки архивов, часов",
					ValueContainer = ValueContainer.Create(12),
					TagTemplates = new[] { new TagTemplate ( new Guid ("99DA6F69-8B2E-444F-BC3E-4280C34EFABB" ), "ArchCleanPeriod" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("B62C1ED9-CE83-467A-86E0-D364BA95B2A6"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Интервал записи архивов в БД, сек",
					ValueContainer = ValueContainer.Create(30),
					TagTemplates = new[] { new TagTemplate ( new Guid ("049971BC-2CFE-4E06-9235-254DEA899694" ), "ArchInterval" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("E8D3F2F2-6B46-430B-9556-2CB204D13268"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Максимальное количество архивов для свойства, шт",
					ValueContainer = ValueContainer.Create(1000000),
					TagTemplates = new[] { new TagTemplate ( new Guid ("97D2C068-DD27-4752-9E8C-E19D100B5E7A" ), "ArchMaxCount" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("978B92F9-156C-4927-96F7-3F57E3A0609C"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Время фильтрации для дребезга, мс",
					ValueContainer = ValueContainer.Create(1000),
					TagTemplates = new[] { new TagTemplate ( new Guid ("BDAB4089-31AB-46E1-8D61-EEDA8D3A406F" ), "JitterDuration" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("19475D3B-3314-467F-A2C0-AB9B815ADB6C"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Количество записей в архиве, шт",
					TagTemplates = new[] { new TagTemplate ( new Guid ("5192C040-5993-4FC2-998B-FD30C2BBB1E4" ), "ArchTotalCount" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("F6E511CB-9021-4EFA-840B-4579A04B4C80"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "В последний раз сохранено архивов, шт",
					TagTemplates = new[] { new TagTemplate ( new Guid ("19036D5B-C269-4EAC-9B5C-EFA7CC8FC21C" ), "ArchCountLastSave" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("922A232F-1102-4DCF-9AD1-48FA8B5E1E76"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Очередь записи архивов, шт",
					TagTemplates = new[] { new TagTemplate ( new Guid ("DFFCD8CC-4EDF-4E96-9129-98D42533E598" ), "ArchQueueCount" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("0ABFB4A9-FA11-4062-9079-99FBFC0E7F64"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Средняя скорость записи архивов, шт/сек",
					TagTemplates = new[] { new TagTemplate ( new Guid ("91315302-5B67-43C4-A4A5-E5C4C48D6331" ), "ArchWriteSpeed" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("F4495EAE-12F9-4348-97A4-F043792D7018"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Средняя скорость генерации архивов, шт/сек",
					TagTemplates = new[] { new TagTemplate ( new Guid ("199F184E-BA7E-4985-A2DD-6F59AD9EB27B" ), "ArchGenerateSpeed" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("AA3D8ADC-CDF6-4240-857E-573EF042ED92"),
					PropertyDataType = EDataType.Double,
					DisplayName = "Объем базы данных, Мб",
					TagTemplates = new[] { new TagTemplate ( new Guid ("CCA102E4-D047-4567-A73E-ACD4751E273A" ), "ArchDataBaseCapacity" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("D67A03EF-6FF8-4E55-924A-47ECABBB6BB7"),
					PropertyDataType = EDataType.Double,
					DisplayName = "Объем журнала транзакций, Мб",
					TagTemplates = new[] { new TagTemplate ( new Guid ("6A5A2155-E1EA-468A-B10D-1CEEF0F08408" ), "ArchLogCapacity" ) }
				},				
			};

			// The two capacity entries use EDataType.Double and all others use Int32, so megabyte
			// sizes can be fractional.
			return result;
		}

		/// <summary>
		/// Tree service template tagged "$SettingTree". Its seven Int32 entries are read-outs and
		/// none of them has a default value.
		/// </summary>
		private NodeTemplate GetTreeTemplate ()
		{
			var result = new NodeTemplate
			{
				Id = new Guid ("E55D5247-414B-4A88-B2FD-AEF4282B76B7" ),
				DisplayName = "Дерево",
				TemplatedIconContent = "icon://settings",
				Version = "1.0",
				NativeTemplate = true,
				TagTemplates = new[] { new TagTemplate ( new Guid ( "A0A9BCB1-EBC1-480C-8188-3FCCB9DA5911" ), "$SettingTree" ) }
			};

			result.PropertyTemplates = new[]
			{
				new NodePropertyTemplate
				{
					// These entries are told apart by a pair of tags rather than by a single name.
					// "QueueLength" with "Tree" is the structure-save queue and "QueueLength" with
					// "Data" is the data-save queue; "SaveTime" is paired with "Data" or "Tree" in
					// the same way. A lookup by "QueueLength" alone therefore matches two
					// properties, so a consumer has to check both tags.
					Id = new Guid ("7926821C-0B56-49EA-B236-7CD703F7DB60"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Длина очереди",
					Description = "Длина очереди запросов на сохранение структуры",
					TagTemplates = new[]
					{
						new TagTemplate ( new Guid ("DBCD39A1-6F51-4BEA-ABBD-A87B604B8F80" ), "QueueLength" ),
						new TagTemplate ( new Guid ("7A685C21-CDF6-43C7-BA7B-BD5006080670" ), "Tree" )
					}
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("F02EB5E0-2752-47B9-A549-CC803716A830"),
					DisplayName = "Длина очереди данных",
					Description = "Длина очереди запросов на сохранение данных",
					PropertyDataType = EDataType.Int32,
					TagTemplates = new[]
					{
						new TagTemplate ( new Guid ("0AB81788-088A-4551-BA77-439C2D34498C" ), "QueueLength" ),
						new TagTemplate ( new Guid ("0AB81788-088A-4551-BA77-439C2D34498C" ), "Data" )
					}
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("B269F3F3-2931-416E-85D8-33EC56388BAE"),
					DisplayName = "Счетчик сохраненных сущностей",
					PropertyDataType = EDataType.Int32,
					TagTemplates = new[] { new TagTemplate ( new Guid ("88EFB340-8663-47EE-B558-BD115A1E4A8E" ), "CountEvents" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("8ACD8272-6E4B-4DAD-B31F-89BB77156327"),
					DisplayName = "Всего сущностей",
					PropertyDataType = EDataType.Int32,
					TagTemplates = new[] { new TagTemplate ( new Guid ("4EE96F66-F795-4FBA-80CE-DB8230A15795" ), "AllEntities" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("AE6B64BF-786C-4EA4-9AF2-D1746F20E7DF"),
					DisplayName = "Время инициализации",
					PropertyDataType = EDataType.Int32,
					TagTemplates = new[] { new TagTemplate ( new Guid ("EE6C50E1-6640-44D1-A402-C814B4586C3A" ), "LoadTime" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("0B8407A4-D6D3-44F5-93CD-7D46B6DB7276"),
					DisplayName = "Среднее время сохранения данных",
					PropertyDataType = EDataType.Int32,
					TagTemplates = new[]
						{
							new TagTemplate ( new Guid ("98FDE205-C3B3-44C0-A370-93E2356B3906" ), "SaveTime" ),
							new TagTemplate ( new Guid ("1963C585-9166-4957-BEE2-54767FE16C9B" ), "Data" )
						}
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("78C9ADDD-5351-4D29-AAF1-09E647BED8DC"),
					DisplayName = "Среднее время сохранения структуры",
					PropertyDataType = EDataType.Int32,
					TagTemplates = new[]
						{
							new TagTemplate ( new Guid ("47E44D7D-1D1C-44D9-B442-14E5ECC2E2F3" ), "SaveTime" ),
							new TagTemplate ( new Guid ("3D332A71-3E9E-4B0A-A1EA-21244B511651" ), "Tree" )
						}
				}
			};

			return result;
		}

		/// <summary>
		/// Event log template tagged "$SettingEventLog". It repeats the retention, cleanup and
		/// interval settings of the archive template with the same defaults (30, 12, 30) but its
		/// own Ids, and adds a connection string and four statistics entries.
		/// </summary>
		private NodeTemplate GetEventLogTemplate ()
		{
			var result = new NodeTemplate
			{
				Id = new Guid ("9845132F-005F-4350-9864-F1D94B3E07E3"),
				DisplayName = "Журнал событий",
				TemplatedIconContent = "icon://settings",
				Version = "1.0",
				NativeTemplate = true,
				TagTemplates = new[] { new TagTemplate ( new Guid ( "7A576B8A-CB24-48FC-B266-B79F09509400" ), "$SettingEventLog" ) }
			};

			result.PropertyTemplates = new[]
			{
				new NodePropertyTemplate
				{
					// The connection string default is a composite format string: "{0}" stands in
					// the AttachDbFilename path before \EventLogDB.mdf, and each "\\" in the C#
					// literal is a single backslash. Nothing here fills the placeholder, so the
					// stored value still contains "{0}" and must be formatted before use.
					Id = new Guid ("C13AF91D-2EAC-4B15-ABD2-67E9F5DC8DFE"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Период хранения архивов, дней",
					ValueContainer = ValueContainer.Create(30),
					TagTemplates = new[] { new TagTemplate ( new Guid ("A0525A50-53FB-4C57-9117-2C8F8BE2F8B2" ), "ArchPeriod" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("6B880500-90AE-4BCF-A920-6359CDF8DA55"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Период очистки архивов, часов",
					ValueContainer = ValueContainer.Create(12),
					TagTemplates = new[] { new TagTemplate ( new Guid ("B3391FB1-B8F8-4C3C-9401-8780A7DECE9B" ), "ArchCleanPeriod" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("CD0BA155-9B40-42DC-BB84-3689A75215CB"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Интервал записи архивов в БД, сек",
					ValueContainer = ValueContainer.Create(30),
					TagTemplates = new[] { new TagTemplate ( new Guid ("640D2E0A-0744-4CA6-A063-01286241CC74" ), "ArchInterval" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("6B08A5C3-A4F1-491A-A61D-65822BDC52BE" ),
					PropertyDataType = EDataType.String,
					DisplayName = "Строка соединения",
					ValueContainer = ValueContainer.Create("Data Source=(LocalDB)\\v11.0;AttachDbFilename={0}\\EventLogDB.mdf;Integrated Security=True"),
					TagTemplates = new[] { new TagTemplate ( new Guid ("A2324F82-1EB3-43B7-AD98-075C10421C47"), "ConnectionString" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("D4B47A7C-64DE-4169-BFD2-B5EC6A00BCC0" ),
					PropertyDataType = EDataType.Int32,
					DisplayName = "В последний раз сохранено архивов, шт",
					TagTemplates = new[] { new TagTemplate ( new Guid ("D732267C-BC6B-422A-A000-D6E96F00155C"), "ArchCountLastSave" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("29451B95-CCA5-4823-9546-576BFC888C75" ),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Очередь записи архивов, шт",
					TagTemplates = new[] { new TagTemplate ( new Guid ("EF4B41D1-AAF6-499E-9909-33199ACB398D"), "ArchQueueCount" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("17D135A4-4C14-4F0E-8AA3-CE2890C5D9DF" ),
					PropertyDataType = EDataType.Double,
					DisplayName = "Объем базы данных, Мб",
					TagTemplates = new[] { new TagTemplate ( new Guid ("EAA4A8DF-CE0B-421E-8F4B-6F91C8B74280"), "ArchDataBaseCapacity" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("9238864A-271B-493F-8B4B-1E9472DAC854"),
					PropertyDataType = EDataType.Double,
					DisplayName = "Объем журнала транзакций, Мб",
					TagTemplates = new[] { new TagTemplate ( new Guid ("21FC209F-51E8-4576-8F01-200E673C3302"), "ArchLogCapacity" ) }
				},				
			};

			return result;
		}

		/// <summary>
		/// Web server template tagged "$WebService", with an HTTP port defaulting to 5587 and
		/// session figures that start at 0.
		/// </summary>
		private NodeTemplate GetWebServerTemplate ()
		{
			var result = new NodeTemplate
			{
				Id = new Guid ("39C214AD-EFB1-49B4-99FC-90D7F073E352"),
				DisplayName = "Веб-сервер",
				TemplatedIconContent = "icon://settings",
				Version = "1.0",
				NativeTemplate = true,
				TagTemplates = new[] { new TagTemplate ( new Guid ( "795A3927-4E47-4339-8562-ECF1C2D95B80" ), "$WebService" ) }
			};

			result.PropertyTemplates = new[]
			{
				new NodePropertyTemplate
				{
					// Every entry here has an explicit value. "Average" uses 0d, a double literal,
					// so the value passed matches EDataType.Double, whereas Create(0) would pass
					// an int. "Maximum" and "Timeout" also default to 0.
					Id = new Guid ("BFCAEEC9-3345-4FAF-B0FB-E28A982009B3"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Http порт",
					ValueContainer = ValueContainer.Create(5587),
					TagTemplates = new[] { new TagTemplate ( new Guid ("A5CE9979-C744-4166-9292-8B2CBA5C1CE0"), "HttpPort" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("F41BF107-432B-4D2C-A7BB-28376C839103"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Залогиненных пользователей",
					ValueContainer = ValueContainer.Create(0),
					TagTemplates = new[] { new TagTemplate ( new Guid ("C86C8230-C6D7-4196-B2CD-E6D61E2AFE57"), "LoggedInUsersCount" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("D03E8FD0-CB19-483D-A77C-44F4B3AC56F5"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Активных сессий",
					ValueContainer = ValueContainer.Create(0),
					TagTemplates = new[] { new TagTemplate ( new Guid ("57AC710D-5170-43C5-A89F-65B10A26B574"), "CurrentSessoinCount" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("FCA00B2D-B2CA-4599-AB4B-2AA7B1E35478"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Маскимальное количество сессий пользователя",
					ValueContainer = ValueContainer.Create(0),
					TagTemplates = new[] { new TagTemplate ( new Guid ("9FB3159F-9DFB-4853-A993-E159A8F95F19"), "Maximum" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("04EAA18A-21F8-4A74-A502-4437CB6125FB"),
					PropertyDataType = EDataType.Int32,
					DisplayName = "Таймаут неактивности сессии пользователя, мин",
					ValueContainer = ValueContainer.Create(0),
					TagTemplates = new[] { new TagTemplate ( new Guid ("38190A63-EFD1-4814-B98E-E9CC69A65E7F"), "Timeout" ) }
				},

				new NodePropertyTemplate
				{
					Id = new Guid ("B8EDA9F8-86FC-46D1-9BBD-BDE2C635718E"),
					PropertyDataType = EDataType.Double,
					DisplayName = "Среднее количество сессий на пользователя",
					ValueContainer = ValueContainer.Create(0d),
					TagTemplates = new[] { new TagTemplate ( new Guid ("703150FF-AEF4-4398-8C03-F90C9ADCEB7D"), "Average" ) }
				}
			};

			return result;
		}

		/// <summary>
		/// OPC server template with a single tag, "OpcServer", and no properties. Unlike most type
		/// tags in this class, the name has no "$" prefix, so lookups must use it exactly as
		/// written.
		/// </summary>
		private NodeTemplate GetOpcServer ()
		{
			var result = new NodeTemplate
			{
				Id = new Guid ("C9D5F0F1-B272-46BE-ACE7-E622DD262CDA"),
				DisplayName = "Шаблон OPC-сервера",
				TemplatedIconContent = "icon://settings",
				Version = "1.0",
				NativeTemplate = true,
				TagTemplates = new[] { new TagTemplate( new Guid ( "34D104E0-1128-4CA9-A039-92518D02B143" ), "OpcServer" ) }
			};

			return result;
		}

		/// <summary>
		/// Same shape as GetOpcServer, differing only in Id, display name and the tag
		/// "OuterServer".
		/// </summary>
		private NodeTemplate GetOuterServer ()
		{
			var result = new NodeTemplate
			{
				Id = new Guid ("8DB7C4CA-CC68-4598-8F40-EDC635C07D46"),
				DisplayName = "Шаблон Mw-сервера",
				TemplatedIconContent = "icon://settings",
				Version = "1.0",
				NativeTemplate = true,
				TagTemplates = new[] { new TagTemplate( new Guid ( "34006FE6-D520-43E6-8777-E19C72BCA786" ), "OuterServer" ) }
			};

			return result;
		}

		/// <summary>
		/// Returns the nine service templates in a fixed order: node, supplier, calculator,
		/// archive, tree, event log, web server, OPC server and Mw server. The array is built
		/// eagerly, so every call constructs all nine graphs anew.
		/// </summary>
		public IEnumerable<NodeTemplate> GetPrefTemplates ()
		{
			return new[]
			{
				GetNodeTemplate (), GetSupplierTemplate (), GetCalculatorTemplate(), GetArchivatorTemplate (), GetTreeTemplate (), GetEventLogTemplate (), GetWebServerTemplate (), GetOpcServer (), GetOuterServer ()
			};
		}

		#endregion

		#region ФБ
		/// <summary>
		/// Builds the template for one named task type directly, without the reflection scan in
		/// GetFbTypes. GetFbTemplates uses the same helper for the types it finds.
		/// </summary>
		public FbTemplate GetEqTask ()
		{
			return TaskTemplateHelper.CreateFbTempalte (typeof (EqTask ));
		}

		/// <summary>
		/// Same pattern as GetEqTask, for NumericAlarmTask.
		/// </summary>
		public FbTemplate GetNumAlarmTask ()
		{
			return TaskTemplateHelper.CreateFbTempalte (typeof (NumericAlarmTask ));
		}

		/// <summary>
		/// Same pattern as GetEqTask, for BoolAlarmTask.
		/// </summary>
		public FbTemplate GetBoolAlarmTask ()
		{
			return TaskTemplateHelper.CreateFbTempalte (typeof (BoolAlarmTask ));
		}

		private IEnumerable<Type> GetFbTypes ()
		{
			// GetType() returns the runtime type, so a subclass of NativeTemplates defined in
			// another assembly would scan that assembly instead. IsSubclassOf is strict:
			// NativeTask itself is excluded, while indirect and abstract subclasses are included.
			// GetTypes runs once per call, but Where is lazy, so the filter runs again every time
			// the result is enumerated. GetTypes throws ReflectionTypeLoadException if any type in
			// the assembly cannot be loaded.
			return Assembly.GetAssembly (GetType ()).GetTypes ().Where (t => t.IsSubclassOf (typeof (NativeTask )));
		}
		#endregion

		public IEnumerable<NodeTemplate> GetObjectTemplates ()
		{
			// The five base templates come first, with the folder template at index 0.
			var result = new List<NodeTemplate> { GetFolderTemplate (), GetObjectBaseTemplate (), GetChannelBaseTemplate (), GetUserTempalte (), GetUserGroupTemplate () };
			
			// Appends the nine service templates, giving 14 entries. Nothing here removes entries
			// with equal Ids.
			result.AddRange(GetPrefTemplates());

			return result;
		}

		public IEnumerable<Node> GetAllTemplates ()
		{
			// A List<Node> holds both kinds, which requires NodeTemplate and FbTemplate to be
			// assignable to Node. AddRange accepts the narrower sequences through IEnumerable<T>
			// covariance.
			var result = new List<Node>();
			
			result.AddRange (GetObjectTemplates ());
			// Fb templates follow the object templates. With three NativeTask subclasses in the
			// scanned assembly, the result has 14 + 3 = 17 entries.
			result.AddRange (GetFbTemplates ());

			return result;
		}

		public IEnumerable<FbTemplate> GetFbTemplates ()
		{
			// The method group is passed straight to Select. ToList runs the scan and every
			// CreateFbTempalte call at once, so any failure surfaces here, and enumerating the
			// returned list again does not rescan.
			return GetFbTypes ().Select (TaskTemplateHelper.CreateFbTempalte).ToList ();
		}

		public Type GetNativbeFb ( Guid templateId )
		{
			// Maps a template id back to its task type, comparing Guids by value. It returns null
			// when no scanned type reports that id, so callers must handle null. If two types
			// report the same id, the first in GetTypes order wins, and the runtime does not
			// define that order.
			return GetFbTypes().FirstOrDefault ( t => SystemAttributeHelper.GetId (t) == templateId );
		}

		public void Register (DynamicData options, IUnityContainer container)
		{
			// Registers this very instance, not a type, under INativeTemplateProvider, so later
			// resolutions of that interface from the container return this object. Only the
			// interface is registered here, not the class under its own type.
			container.RegisterInstance<INativeTemplateProvider> (this);
		}
	}
}
