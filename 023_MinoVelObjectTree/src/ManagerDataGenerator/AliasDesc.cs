using System;
using MinoVel.Entities;

namespace MinoVel.ObjectTree.ManagerDataGenerator
{
   /// <summary>
   /// Mutable value type, so copies are independent and a nullable field left unset means no node,
   /// representation or level limit.
   /// </summary>
   public struct AliasDesc
    {
        public string Name;
        public string ObjectName; // Объект для алиаса
        public Guid? NodeId;
        public Guid? PresId; // ID уже найденного представления
        public string NodeTag; // тег объекта
        public string PresTag;
        public string PropTag; // тег алиаса
        public bool IsList;  // с точки зрения hc_resolve
        public bool IsStatic;// Будет прочитано 1 раз
        public EPropArchType Type;
        public int? MaxLevel;// максимальный уровень фида
        public int? MinLevel; // минимальный уровень фида
    }

}
