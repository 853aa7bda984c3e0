/// <summary>
/// Contract for holding game items: add, remove, and check whether adding is allowed.
/// </summary>
public interface IItemHolder
{
    void RemoveItem(GameItem item);
    void AddItem(GameItem item);
    bool CanAddItem();
}
