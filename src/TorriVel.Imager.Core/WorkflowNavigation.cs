using System.Collections.Generic;

namespace TorriVel.Imager.Core;
public sealed class WorkflowNavigation {
    private readonly Stack<WorkflowPage> history = new();
    public WorkflowPage Current { get; private set; } = WorkflowPage.Home;
    public bool CanGoBack => history.Count > 0;
    public void Show(WorkflowPage page) {
        if (page == Current) return;
        if (page == WorkflowPage.Home) history.Clear(); else history.Push(Current);
        Current = page;
    }
    public void Back() { if (history.Count > 0) Current = history.Pop(); }
    // Steps: 0 choose image, 1 create USB, 2 write & verify; 3 marks all three as passed.
    public int ActiveStep(bool busy, bool writing, string operationStage) {
        if (busy) return writing ? 2 : operationStage == "startup" || operationStage == "inspect" ? 0 : 1;
        return Current == WorkflowPage.Done ? 3 : Current == WorkflowPage.Prepare ? 1 : 0;
    }
}
