// Stand-in for the OrchardCore CMS's display management: editor drivers, their shape results and
// site sections. A shape "A_B" is rendered by the host with the view "A.B" of the module.
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Newtonsoft.Json.Linq;
using OrchardCore.DisplayManagement.Entities;
using OrchardCore.DisplayManagement.ModelBinding;
using OrchardCore.DisplayManagement.Views;

namespace OrchardCore.DisplayManagement.ModelBinding
{
    /// <summary>What an editor binds the posted form with; the host's controller is one.</summary>
    public interface IUpdateModel
    {
        ModelStateDictionary ModelState { get; }

        Task<bool> TryUpdateModelAsync<TModel>(TModel model, string prefix) where TModel : class;
    }
}

namespace OrchardCore.DisplayManagement.Handlers
{
    public interface IDisplayDriver<TModel>
    {
        Task<IDisplayResult> BuildEditorAsync(TModel model, BuildEditorContext context);

        Task<IDisplayResult> UpdateEditorAsync(TModel model, BuildEditorContext context);
    }
}

namespace OrchardCore.DisplayManagement.Views
{
    public interface IDisplayResult
    {
    }

    /// <summary>A shape: its type names the view, Model is the view's model, Prefix the form fields' prefix.</summary>
    public class ShapeResult : IDisplayResult
    {
        public ShapeResult(string shapeType, object model, string prefix)
        {
            ShapeType = shapeType;
            Model = model;
            Prefix = prefix;
        }

        public string ShapeType { get; }
        public object Model { get; }
        public string Prefix { get; }
        public string Placement { get; private set; }

        /// <summary>The settings group the shape belongs to; a shape without one is shown outside groups.</summary>
        public string Group { get; private set; }

        public ShapeResult Location(string location)
        {
            Placement = location;
            return this;
        }

        public ShapeResult OnGroup(string groupId)
        {
            Group = groupId;
            return this;
        }
    }

    public class BuildEditorContext
    {
        public string GroupId { get; set; }
        public IUpdateModel Updater { get; set; }
    }

    public abstract class DisplayDriver<TModel> : Handlers.IDisplayDriver<TModel>
    {
        public string Prefix { get; set; } = typeof(TModel).Name;

        public virtual Task<IDisplayResult> BuildEditorAsync(TModel model, BuildEditorContext context) => EditAsync(model, context);

        public virtual Task<IDisplayResult> UpdateEditorAsync(TModel model, BuildEditorContext context) => UpdateAsync(model, context);

        public virtual Task<IDisplayResult> EditAsync(TModel model, BuildEditorContext context) => Task.FromResult<IDisplayResult>(null);

        public virtual Task<IDisplayResult> UpdateAsync(TModel model, BuildEditorContext context) => EditAsync(model, context);

        public ShapeResult Initialize<TViewModel>(string shapeType, Action<TViewModel> initialize) where TViewModel : new()
        {
            var model = new TViewModel();
            initialize(model);
            return new ShapeResult(shapeType, model, Prefix);
        }
    }
}

namespace OrchardCore.DisplayManagement.Entities
{
    /// <summary>An object that keeps sections under their type names in a JSON document.</summary>
    public interface IEntity
    {
        JObject Properties { get; }
    }

    public static class EntityExtensions
    {
        public static T As<T>(this IEntity entity) where T : new()
        {
            return entity.Properties.TryGetValue(typeof(T).Name, out var section) ? section.ToObject<T>() : new T();
        }

        public static void Put<T>(this IEntity entity, T section)
        {
            entity.Properties[typeof(T).Name] = JObject.FromObject(section);
        }
    }

    /// <summary>Edits one section of an entity; the section is read before and written back after the update.</summary>
    public abstract class SectionDisplayDriver<TModel, TSection> : DisplayDriver<TModel> where TModel : IEntity where TSection : new()
    {
        protected SectionDisplayDriver()
        {
            Prefix = typeof(TSection).Name;
        }

        public override Task<IDisplayResult> BuildEditorAsync(TModel model, BuildEditorContext context) => EditAsync(model.As<TSection>(), context);

        public override async Task<IDisplayResult> UpdateEditorAsync(TModel model, BuildEditorContext context)
        {
            var section = model.As<TSection>();
            var result = await UpdateAsync(section, context);
            model.Put(section);
            return result;
        }

        public virtual Task<IDisplayResult> EditAsync(TSection section, BuildEditorContext context) => Task.FromResult<IDisplayResult>(null);

        public virtual Task<IDisplayResult> UpdateAsync(TSection section, BuildEditorContext context) => EditAsync(section, context);
    }
}
