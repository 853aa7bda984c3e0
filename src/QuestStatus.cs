/// <summary>
/// A quest's progress: None, Started or Completed.
/// </summary>
public enum QuestStatus
{
    None,
    Started,
    Completed
}
