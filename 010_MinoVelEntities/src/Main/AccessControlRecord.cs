using MinoVel.Entities.Common;
using MinoVel.Entities.Interfaces;
using System;
using Json = Newtonsoft.Json;

namespace MinoVel.Entities.Main
{
  /*
   ПРАВА ДОСТУПА
   Существует два вида групп:
   1) Т.н. Группы, настроеные под создателя данного приложения (то есть под бизнес-логику данного приложения),
   2) Т.н. Группы-дефолты. Это, например, группы "Все группы", "Все Пользователи" и т.п.
      
   Для каждой группы в каждом узле (а также, например, в каждом свойстве, показателе и т.п. - т.е. во всех классах, которые имеют атрибуты, влияющие на права доступа)
   существует одна запись о правах доступа. Эта запись состоит из двух наборов разрешений - либо "Разрешено", либо "Запрещено".
   
   Для вычисления прав считаем, что каждая группа имеет больший приоритет перед своими предками.
   Если есть права и в разрешенном, и в запрещенном - запрет имеет приоритет.
   Чтобы определить результат, берем права, бывшие в Запрещенном, убираем их из разрешенного, и получившийся набор будет разрешенный набор, то есть разрешено.   
   Если все наборы пусты, значит идем к предку. Если и у всех предков все наборы пусты, то делаем вывод - никто и ничего не разрешал, значит - не разрешено.
   */

  /// <summary>
  /// Объект описывающий права доступа.
  /// Каждое право описывается двумя флагами - Permit и Deny. Все возможные варианты:
  /// 1) Permit == 1 and Deny == 1. Считаем, что запрет имеет больший приоритет - Deny.
  /// 2) Permit == 1 and Deny == 0. Permit.
  /// 3) Permit == 0 and Deny == 1. Deny.
  /// 4) Permit == 0 and Deny == 0. Undefined (Не описано)
  /// </summary>
  public class AccessControlRecord : BaseEntity, IHasTemplateId
  {

    [ParentLink]
    public Guid SourceId { get; set; }

    /// <summary>
    /// Разрешающие права доступа.
    /// </summary>
    [TemplatedProp]
    public EPermissionType Allowed { get; set; }

    /// <summary>
    /// Запрещающие права доступа.
    /// </summary>
    [TemplatedProp]
    public EPermissionType Denied { get; set; }

    [TemplatedProp]
    public Guid GroupId { get; set; }

    public Guid? TemplateId { get; set; }

    public bool IsDenied(EPermissionType permissionType)
    {
      // True only if every bit of permissionType is denied; for a combined mask with just one
      // denied bit this returns false.
      return (Denied & permissionType) == permissionType;
    }

    public bool IsAllowed(EPermissionType permissionType)
    {
      // Denied bits are removed from Allowed first, so a right set in both is not allowed. For
      // example, Allowed = Read|Edit and Denied = Edit gives IsAllowed(Read) true and
      // IsAllowed(Edit) false.
      return ((Allowed & ~Denied) & permissionType) == permissionType;
    }

    /// <summary>
    /// An empty record gives no decision; under the rules above, evaluation then moves on to the
    /// group's ancestors.
    /// </summary>
    public bool IsEmpty => Allowed == EPermissionType.None && Denied == EPermissionType.None;

    /// <summary>
    /// Создаёт ACL без разрешений и запретов.
    /// </summary>
    /// <returns></returns>
    static public AccessControlRecord CreateEmpty(Guid? groupId = null)
    {
      var ret = new AccessControlRecord
      {
        GroupId = groupId ?? Guid.Empty,
        Allowed = EPermissionType.None,
        Denied = EPermissionType.None
      };
      return ret;
    }

    /// <summary>
    /// Создаёт ACL, который разрешает все операции.
    /// </summary>
    static public AccessControlRecord CreateAllowed(Guid? groupId = null)
    {
      var ret = new AccessControlRecord
      {
        GroupId = groupId ?? Guid.Empty,
        Allowed = EPermissionType.Full,
        Denied = EPermissionType.None
      };
      return ret;
    }

    /// <summary>
    /// Создаёт ACL, который запрещает все операции.
    /// </summary>
    static public AccessControlRecord CreateDenied(Guid? groupId = null)
    {
      var ret = new AccessControlRecord
      {
        GroupId = groupId ?? Guid.Empty,
        Allowed = EPermissionType.None,
        Denied = EPermissionType.Full
      };
      return ret;
    }

  }
}
