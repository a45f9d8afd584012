using System;
using Beldeno.Tools;
using MinoVel.Core.Data;
using MinoVel.Infrastructure.Common;


namespace MinoVel.ObjectTree.Tasks
{
	/// <summary>
	/// Базовый класс задач над TreeNode. Отличия от обычной задачи:
	/// - Выделен репозиторий
	/// - Учитывается, есть ли в БД узлы
	/// </summary>
	internal abstract class ObjectDataBaseTask : MinoVel.Infrastructure.Common.DataBaseTask<ITreeRepository>, IDisposable
    {
		/// <summary>
		/// Необходимо ли ставить задачу на выполнение, если основное поддерево в бд пустое.
		/// Если true то нагрузка ляжет на дерево, иначе - на задачника.
		/// </summary>
		public bool CanExecuteOnEmptyBase { get; protected set; }

		/// <summary>
		/// Участие в сценариях трассировки обновления дерева при запросах пользователя
		/// </summary>
		public bool UserRequest { get; protected set; }

		/// <summary>
		/// Была ли задача отменена при принудительной остановке задачника до ее завершения
		/// </summary>
		public virtual bool Canceled { get { return false; } }
    }
}
