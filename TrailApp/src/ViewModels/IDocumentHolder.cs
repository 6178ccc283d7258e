/*
 * Document holders expose an observable list and commands to add, remove and open documents.
 * Remove and open each take the DocumentItem they act on.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;

namespace TrailApp.ViewModels;

public interface IDocumentHolder
{
    ObservableCollection<DocumentItem> Documents { get; }
    IAsyncRelayCommand AddDocumentCommand { get; }
    IRelayCommand<DocumentItem> RemoveDocumentCommand { get; }
    IAsyncRelayCommand<DocumentItem> OpenDocumentCommand { get; }
}
