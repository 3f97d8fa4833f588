// A stand-in for HomeSeer's page views (HomeSeer.Jui), written from the plug-in's own calls: the
// views an event action's page is built from, which the stand-in's web front draws as a plain form.
using System.Collections.Generic;
using HomeSeer.Jui.Types;

namespace HomeSeer.Jui.Types
{
    public enum EInputType
    {
        Text
    }
}

namespace HomeSeer.Jui.Views
{
    public abstract class AbstractView
    {
        protected AbstractView(string id, string name)
        {
            Id = id ?? string.Empty;
            Name = name ?? string.Empty;
        }

        public string Id { get; }
        public string Name { get; set; }
    }

    public class LabelView : AbstractView
    {
        public LabelView(string id, string name, string value) : base(id, name)
        {
            Value = value ?? string.Empty;
        }

        public string Value { get; set; }
    }

    public class ToggleView : AbstractView
    {
        public ToggleView(string id, string name, bool isEnabled) : base(id, name)
        {
            IsEnabled = isEnabled;
        }

        public bool IsEnabled { get; set; }
    }

    public class InputView : AbstractView
    {
        public InputView(string id, string name, string value, EInputType type) : base(id, name)
        {
            // The type argument is dropped, so every input here is drawn as plain text; HomeSeer's
            // InputView keeps it as the view's input type.
            Value = value ?? string.Empty;
        }

        public string Value { get; set; }
    }

    public class SelectListView : AbstractView
    {
        public SelectListView(string id, string name, List<string> options, int selection) : base(id, name)
        {
            Options = options ?? new List<string>();
            Selection = selection;
        }

        public List<string> Options { get; set; }
        public int Selection { get; set; }

        public string GetSelectedOption()
        {
            return Selection >= 0 && Selection < Options.Count ? Options[Selection] : string.Empty;
        }
    }

    public class Page
    {
        public Page(string id, string name)
        {
            Id = id ?? string.Empty;
            Name = name ?? string.Empty;
        }

        public string Id { get; }
        public string Name { get; }
        public List<AbstractView> Views { get; } = new List<AbstractView>();

        public AbstractView GetViewById(string id)
        {
            foreach (AbstractView v in Views)
                if (v.Id == id) return v;
            return null;
        }
    }

    public class PageFactory
    {
        private PageFactory(Page page)
        {
            Page = page;
        }

        public Page Page { get; }

        public static PageFactory CreateEventActionPage(string id, string name)
        {
            return new PageFactory(new Page(id, name));
        }

        public PageFactory WithLabel(string id, string name, string value)
        {
            return WithView(new LabelView(id, name, value));
        }

        public PageFactory WithView(AbstractView view)
        {
            if (view != null) Page.Views.Add(view);
            return this;
        }

        public PageFactory WithInput(string id, string name, string value, EInputType type)
        {
            return WithView(new InputView(id, name, value, type));
        }

        public PageFactory WithDropDownSelectList(string id, string name, List<string> options, int selection)
        {
            return WithView(new SelectListView(id, name, options, selection));
        }
    }
}
