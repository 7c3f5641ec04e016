/*
 * Builds one form for both adding and editing a medicine, chosen by whether the route carries an
 * id. With an id the medicine is loaded, its values fill the shared fields, and saving updates it;
 * without one, saving creates it and takes the new id from the service. After the service call
 * succeeds the route is replaced with the medicine's detail page.
 */
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
    /// <summary>Add or edit a medicine. Stock itself is added through Restock so a batch always exists for it.</summary>
    [Route("/inventory/medicines/new")]
    [Route("/inventory/medicines/:id/edit")]
    public sealed class MedicineFormScreen : Screen
    {
        public override void Build(VisualElement view, RouteArgs args)
        {
            long? id = args.GetId("id");
            var existing = id.HasValue ? Services.Inventory.GetMedicine(id.Value).Medicine : null;

            view.Add(Ui.BackLink(existing != null ? existing.Name : "Medicines",
                existing != null ? "/inventory/medicines/" + id.Value : "/inventory/medicines"));
            view.Add(Ui.PageHeader(existing != null ? "Edit medicine" : "Add medicine",
                existing != null ? "Changes apply to future bills; past bills keep their details."
                    : "Add the medicine here, then use Restock to record its first batch."));

            var form = new Form();
            var card = Ui.Card();
            card.Add(MedicineFields.Build(form, existing: existing));

            // Built in both modes but added to the card only when editing, so a new medicine is
            // always saved active because its value starts true.
            var active = new Toggle { text = "Active (available for billing)" };
            active.SetValueWithoutNotify(existing == null || existing.IsActive);
            if (existing != null) card.Add(active.Cls("mb"));

            void Save()
            {
                var input = MedicineFields.Read(form, "", active.value);
                // Starts as the route id, or 0 for a new medicine, whose id is then set from what
                // CreateMedicine returns.
                long savedId = id ?? 0;
                // When form.Run reports failure the method returns and the user stays on the form.
                if (!form.Run(() =>
                {
                    if (existing != null) Services.Inventory.UpdateMedicine(savedId, input);
                    else savedId = Services.Inventory.CreateMedicine(input);
                })) return;
                Toast.Show(existing != null ? "Medicine updated." : "Medicine added. Restock to record its first batch.", "ok");
                Nav.Replace("/inventory/medicines/" + savedId);
            }

            card.Add(Ui.El("row gap",
                Ui.Button(existing != null ? "Save changes" : "Add medicine", Save, "primary"),
                Ui.Button("Cancel", () => Nav.Back("/inventory/medicines"), "secondary")));

            // Enter and the save button both run Save.
            form.OnSubmit = Save;
            form.WireEnter(card);
            view.Add(card);
            form.Focus("name");
        }
    }
}
