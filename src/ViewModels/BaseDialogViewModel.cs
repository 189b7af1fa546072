/*
 * Declares the dialog view-model interfaces and bases. The result-returning base exposes a
 * read-only stream of (success, value) pairs that derived classes push into.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace CalveVia.Client.ViewModels
{
    public interface IDialogViewModel : IWindowViewModel
    {
    }

    public interface IDialogForResultViewModel<TResult> : IDialogViewModel, IWindowForResultViewModel<TResult>
    {
    }

    public abstract class BaseDialogViewModel : BaseWindowViewModel, IDialogViewModel
    {
    }

    public abstract class BaseDialogForResultViewModel<TResult> : BaseDialogViewModel, IDialogForResultViewModel<TResult>
    {
        /// <summary>
        /// Subclasses call OnNext here, while subscribers only see Result.
        /// </summary>
        protected readonly Subject<(bool, TResult)> _result = new Subject<(bool, TResult)>();

        public IObservable<(bool, TResult)> Result => _result.AsObservable();
    }
}
