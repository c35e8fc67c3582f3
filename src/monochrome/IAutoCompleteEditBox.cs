/*
 * Edit-box operations autocomplete needs: read text and caret end, then replace both.
 */
namespace monochrome
{
    public interface IAutoCompleteEditBox
    {
        void SetText(string newText, int newSelOffset);
        int GetSelectionEnd();
        string GetText();
    };
}
