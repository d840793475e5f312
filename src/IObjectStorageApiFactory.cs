namespace Elladex.ObjectStorage;

/// <summary>
/// Создаёт объектное хранилище с переданными настройками.
/// </summary>
public interface IObjectStorageApiFactory
{
    /// <summary>
    /// Создаёт объектное хранилище с переданными настройками.
    /// </summary>
    /// <param name="settings">Настройки доступа к хранилищу.</param>
    /// <param name="clientName">Имя HTTP-клиента для этого экземпляра.</param>
    IObjectStorageApi Create(ObjectStorageSettings settings, string? clientName = null);
}
