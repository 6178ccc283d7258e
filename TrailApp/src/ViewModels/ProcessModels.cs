using System;
using System.Collections.Generic;
using TrailApp.Localization;

namespace TrailApp.ViewModels
{
    /// <summary>
    /// Каждый столбец (лист) карты — отдельный «шаг» с набором гнёзд
    /// связывания: входных и выходных.
    ///
    /// <see cref="Inputs"/> и <see cref="Outputs"/> содержат
    /// только <b>реальные</b> связи. Доступность слота «добавить ещё»
    /// определяется счётчиками Held относительно Max, а не вместимостью списка.
    /// </summary>
    public sealed record StepColumn(
        int Number,
        string Title,
        IReadOnlyList<LinkItem> Inputs,
        IReadOnlyList<LinkItem> Outputs)
    {
        /// <summary>Стабильный идентификатор столбца; сохраняется, когда пользователь
        /// переупорядочивает карту.</summary>
        public Guid Uid { get; init; }

        /// <summary>Сколько связей держит этот шаг, отдельно от Inputs.Count.</summary>
        public int HeldInputs { get; init; }
        /// <summary>
        /// Set separately from Outputs.Count; the code does not keep the two in step.
        /// </summary>
        public int HeldOutputs { get; init; }

        /// <summary>Вместимость шага по связям.</summary>
        public int MaxInputs { get; init; } = 6;
        public int MaxOutputs { get; init; } = 6;

        /// <summary>
        /// Reads the real links list, not HeldInputs, so it can disagree with the held count.
        /// </summary>
        public bool HasInputs => Inputs.Count > 0;
        public bool HasOutputs => Outputs.Count > 0;

        /// <summary>Ещё можно добавить связь в этот шаг.</summary>
        public bool CanAddInput => HeldInputs < MaxInputs;
        /// <summary>
        /// Goes false once HeldOutputs reaches MaxOutputs; with 6 held of 6 no more outputs can be
        /// added.
        /// </summary>
        public bool CanAddOutput => HeldOutputs < MaxOutputs;

        /// <summary>Строка подсказки рамки «добавить ещё», например «2/6».</summary>
        public string InputSlot => Loc.T("processes.link.add", HeldInputs, MaxInputs);
        /// <summary>
        /// Uses the same localization key as InputSlot; only the held and max counts differ, for
        /// example 2 and 6.
        /// </summary>
        public string OutputSlot => Loc.T("processes.link.add", HeldOutputs, MaxOutputs);
    }

    /// <summary>Группа процессов, выполняющихся на определённом шаге карты.</summary>
    /// <param name="Uid">Идентификатор группы; <see cref="Guid.Empty"/> означает
    /// группу-заглушку.</param>
    public sealed record ProcessGroupView(Guid Uid, string Title, IReadOnlyList<ProcessTile> Processes)
    {
        public int Count => Processes.Count;

        /// <summary>
        /// Guid.Empty marks a placeholder group, so IsReal is false only for that one value.
        /// </summary>
        public bool IsReal => Uid != Guid.Empty;
    }
}
