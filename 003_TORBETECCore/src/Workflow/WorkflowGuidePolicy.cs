/*
 * Chooses the single next-step hint for a workflow page from that page's field and action state.
 * Select dispatches on the page name. Each page rule walks its prerequisites in order and returns
 * the first one that is unmet, usually with the field to focus, and only checks the latest status
 * of the page's action once all prerequisites are met. Status maps the same way everywhere:
 * requested or started means wait, completed means review, failed or cancelled means retry, and
 * anything else, including no action yet, means start or run. Each result is a page name, a text
 * key and an optional field key.
 */
namespace TORBETEC.Core.Workflow
{
    public static class WorkflowGuidePolicy
    {
        public static WorkflowSuggestion Select(string page, WorkflowPageState state)
        {
            // A null state is replaced by an empty one for the page, so each rule then reports its
            // first prerequisite as missing.
            state ??= new WorkflowPageState { Page = page };
            return page switch
            {
                "raw-data" => RawData(state),
                "tokenizer" => Tokenizer(state),
                "data" => Data(state),
                "runs" => Runs(state),
                "fine-tuning" => FineTuning(state),
                "models" => Models(state),
                "sample" => Generation(state, "sample", "prompt_box", "sample.generate", "external.generate"),
                "trace" => Generation(state, "trace", "text_box", "trace.capture"),
                // Chat is a picked transcript; running a model without choosing
                // one cannot safely become a blank non-history turn.
                "chat" => Chat(state),
                "answer-comparison" => Comparison(state),
                "setup" => new("setup", "Workflow.Next.Setup"),
                _ => null!
            };
        }

        private static WorkflowSuggestion RawData(WorkflowPageState state)
        {
            // A catalog download or a crawl in progress asks the user to wait, even before any
            // paths are selected.
            if (state.Action("catalog.download")?.Status is "requested" or "started" ||
                state.Action("corpus.crawl")?.Status is "requested" or "started")
                return new("raw-data", "Workflow.Next.RawData.Wait");
            if (!state.HasValue("extra:selected_paths"))
                return new("raw-data", "Workflow.Next.RawData.Source", "extra:selected_paths");
            return new("raw-data", "Workflow.Next.RawData.Continue");
        }

        private static WorkflowSuggestion Tokenizer(WorkflowPageState state)
        {
            // When tokenizer_kind_box is "2", the source and name checks are skipped and no
            // training action is consulted.
            if (state.Value("tokenizer_kind_box") == "2")
                return new("tokenizer", "Workflow.Next.Tokenizer.Gpt2");
            if (!state.HasValue("extra:selected_paths"))
                return new("tokenizer", "Workflow.Next.Tokenizer.Source", "extra:selected_paths");
            if (!state.HasValue("tokenizer_name_box"))
                return new("tokenizer", "Workflow.Next.Tokenizer.Name", "tokenizer_name_box");
            return ActionStep(state, "tokenizer", "tokenizer.train",
                "Workflow.Next.Tokenizer.Start", "Workflow.Next.Tokenizer.Wait",
                "Workflow.Next.Tokenizer.Review", "Workflow.Next.Tokenizer.Retry");
        }

        private static WorkflowSuggestion Data(WorkflowPageState state)
        {
            // Either selected paths or a seed satisfies the source step. When both are missing,
            // the hint focuses seed_box.
            if (!state.HasValue("extra:selected_paths") && !state.HasValue("seed_box"))
                return new("data", "Workflow.Next.Data.Source", "seed_box");
            if (!state.HasValue("extra:dataset_tokenizer_id"))
                return new("data", "Workflow.Next.Data.Tokenizer", "extra:dataset_tokenizer_id");
            if (!state.HasValue("dataset_name_box"))
                return new("data", "Workflow.Next.Data.DatasetName", "dataset_name_box");
            // Uses the same status mapping as ActionStep, written inline for dataset.tokenize.
            return state.CurrentAction("dataset.tokenize")?.Status switch
            {
                "requested" or "started" => new("data", "Workflow.Next.Data.Wait"),
                "completed" => new("data", "Workflow.Next.Data.Review"),
                "failed" or "cancelled" => new("data", "Workflow.Next.Data.Retry"),
                _ => new("data", "Workflow.Next.Data.Start")
            };
        }

        private static WorkflowSuggestion Runs(WorkflowPageState state)
        {
            if (!state.HasValue("extra:dataset_dir"))
                return new("runs", "Workflow.Next.Runs.Dataset", "extra:dataset_dir");
            return ActionStep(state, "runs", "run.pretrain",
                "Workflow.Next.Runs.Start", "Workflow.Next.Runs.Wait",
                "Workflow.Next.Runs.Review", "Workflow.Next.Runs.Retry");
        }

        private static WorkflowSuggestion FineTuning(WorkflowPageState state)
        {
            if (!state.HasValue("extra:base_model_dir"))
                return new("fine-tuning", "Workflow.Next.FineTuning.Model", "extra:base_model_dir");
            // Mode "1" changes both the example list that is checked and the action that is
            // tracked. With mode "1", preference_objective_box "1" tracks run.orpo and any other
            // value tracks run.dpo. Any other mode tracks run.sft.
            bool preference = state.Value("extra:mode") == "1";
            string examples = preference ? "extra:dpo_files" : "extra:sft_files";
            // This hint names no field to focus.
            if (!state.HasValue(examples))
                return new("fine-tuning", "Workflow.Next.FineTuning.Examples");
            string action = !preference
                ? "run.sft"
                : state.Value("preference_objective_box") == "1" ? "run.orpo" : "run.dpo";
            return ActionStep(state, "fine-tuning", action,
                "Workflow.Next.FineTuning.Start", "Workflow.Next.FineTuning.Wait",
                "Workflow.Next.FineTuning.Review", "Workflow.Next.FineTuning.Retry");
        }

        private static WorkflowSuggestion Models(WorkflowPageState state)
        {
            // Either a node key or an external id counts as a chosen model.
            if (state.HasValue("extra:node_key") || state.HasValue("extra:external_id"))
                return new("models", "Workflow.Next.Models.Use");
            return new("models", "Workflow.Next.Models.Select");
        }

        private static WorkflowSuggestion Generation(
            WorkflowPageState state,
            string page,
            string input,
            params string[] actions)
        {
            // Either a model key or a checkpoint directory satisfies the model step. Text keys are
            // built through Title, so this rule works only for the sample and trace pages.
            if (!state.HasValue("extra:model_key") && !state.HasValue("extra:checkpoint_dir"))
                return new(page, "Workflow.Next." + Title(page) + ".Model");
            if (!state.HasValue(input))
                return new(page, "Workflow.Next." + Title(page) + ".Input", input);
            // Among the listed actions that have a record, the one with the latest AtUtc decides.
            // For example, on sample, a failed sample.generate that is older than a completed
            // external.generate gives Review.
            var status = actions.Select(state.CurrentAction)
                .Where(action => action is not null)
                .OrderByDescending(action => action!.AtUtc)
                .FirstOrDefault()?.Status;
            return status switch
            {
                "requested" or "started" => new(page, "Workflow.Next." + Title(page) + ".Wait"),
                "completed" => new(page, "Workflow.Next." + Title(page) + ".Review"),
                "failed" or "cancelled" => new(page, "Workflow.Next." + Title(page) + ".Retry"),
                _ => new(page, "Workflow.Next." + Title(page) + ".Run")
            };
        }

        private static WorkflowSuggestion Chat(WorkflowPageState state)
        {
            if (!state.HasValue("extra:model_key"))
                return new("chat", "Workflow.Next.Chat.Model");
            // A completed turn from either action, or loaded turn state, leads to Again with
            // message_box focused. This check runs before the empty-message check.
            bool generated = new[] { "chat.turn", "external.chat" }
                .Select(state.CurrentAction)
                .Any(action => action?.Status == "completed");
            // A transcript may be selected by id while its numeric turn state
            // is loaded separately; never offer first-turn guidance there.
            if (generated || state.HasValue("extra:turns"))
                return new("chat", "Workflow.Next.Chat.Again", "message_box");
            if (!state.HasValue("message_box"))
                return new("chat", "Workflow.Next.Chat.Input", "message_box");
            return new("chat", "Workflow.Next.Chat.Send");
        }

        private static WorkflowSuggestion Comparison(WorkflowPageState state)
        {
            if (!state.HasValue("extra:model_a") || !state.HasValue("extra:model_b"))
                return new("answer-comparison", "Workflow.Next.Comparison.Models");
            if (!state.HasValue("input_box"))
                return new("answer-comparison", "Workflow.Next.Comparison.Input", "input_box");
            // Only a completed action recorded at the current FieldRevision counts, so a completed
            // run from an earlier field revision still gives Run.
            bool completed = state.Actions.Values.Any(action => action.Status == "completed" &&
                action.FieldRevision == state.FieldRevision);
            return completed
                ? new("answer-comparison", "Workflow.Next.Comparison.Review")
                : new("answer-comparison", "Workflow.Next.Comparison.Run");
        }

        /// <summary>
        /// Shared status mapping for pages with one tracked action. The four text keys are passed
        /// in start, wait, review, retry order.
        /// </summary>
        private static WorkflowSuggestion ActionStep(
            WorkflowPageState state,
            string page,
            string action,
            string start,
            string wait,
            string review,
            string retry) => state.CurrentAction(action)?.Status switch
            {
                "requested" or "started" => new(page, wait),
                "completed" => new(page, review),
                "failed" or "cancelled" => new(page, retry),
                _ => new(page, start)
            };

        /// <summary>
        /// Accepts only sample and trace; any other page throws ArgumentOutOfRangeException.
        /// </summary>
        private static string Title(string page) => page == "sample" ? "Sample" :
            page == "trace" ? "Trace" : throw new ArgumentOutOfRangeException(nameof(page));
    }
}
