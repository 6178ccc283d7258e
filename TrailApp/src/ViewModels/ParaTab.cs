/*
 * Four views: Tree first and default, then Areas, Goals and Board.
 */
namespace TrailApp.ViewModels;

public enum ParaTab
{
    Tree = 0,
    Areas = 1,
    Goals = 2,
    Board = 3,
}
