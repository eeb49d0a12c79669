/*
 * Declares a contract made of one initialization method and read-only properties: two strings and
 * four bools.
 */
namespace FTMFileMigrationUtility
{
    public interface IPage
    {
        void InitPage();                               

        string OperationName { get; }

        bool IsNextEnabled { get; }

        bool IsBackEnabled { get; }

        bool IsHelpEnabled { get; }

        bool IsCancelEnabled { get; }

        string StepName { get; }
    }
}
