/// <summary>
/// Remembers a positive preset index and applies it to ConfigJogo.Perfil; selector index zero
/// resets Perfil to 0 afterwards.
/// </summary>
public class EscolhaPerfil {
    public int Preset = -1;

    public void Seletor(int indice, bool porItem) {
        if (indice > 0) { Preset = indice; return; }
        if (!porItem) Preset = -1;
    }

    public void AplicarAntes() { if (Preset > 0) ConfigJogo.Perfil = Preset; }

    public void AplicarDepois(int indiceSeletor) { if (indiceSeletor == 0 && ConfigJogo.Perfil != 0) ConfigJogo.Perfil = 0; }
}
