/*
 * Creates, checks and removes named shortcuts pointing at a target path.
 */
namespace ObbeNia.Core.Windows;

public interface IShortcutManager
{
    public bool Exists(string name);
    
    public void Create(string name, string targetPath, string description);
    
    public void Remove(string name);
}
