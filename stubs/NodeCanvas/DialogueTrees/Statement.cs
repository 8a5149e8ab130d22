// Replacement for NodeCanvas's Statement: a line of dialogue text.
namespace NodeCanvas.DialogueTrees
{
    public class Statement
    {
        private string _text;

        public string text { get { return _text; } set { _text = value ?? ""; } }

        public Statement() { _text = ""; }
        public Statement(string text) { _text = text ?? ""; }

        public Statement Clone() { return new Statement(_text); }
        public override string ToString() { return _text; }
    }
}
