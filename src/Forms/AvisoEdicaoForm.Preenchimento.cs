using OFF.Models;

namespace OFF.Forms;

public sealed partial class AvisoEdicaoForm
{
    /// <summary>
    /// Shows an existing notice in the fields and keeps it as AvisoEditado, so saving carries its
    /// IdWeb and DataAlteracao over. With no notice the defaults of a new one stay.
    /// </summary>
    private void Preencher(Aviso? aviso)
    {
        if (aviso is null) return;
        AvisoEditado = aviso;
        Text = "Garriren Conecta - Edição de aviso";
        _txtTitulo.Text = aviso.Titulo;
        AvisoTextoFormatado.Carregar(_txtMensagem, aviso);
        // Mono rebuilds the editor from its plain text while the form is first shown, losing the
        // formatting; loading it again on Shown keeps it.
        Shown += (_, _) => AvisoTextoFormatado.Carregar(_txtMensagem, aviso);
        // A target that is no longer an active representative is added to the list, so saving
        // without touching the field keeps the notice's target instead of sending it to everyone.
        var destinos = (List<DestinoAviso>)_cboDestino.DataSource;
        var destino = destinos.FirstOrDefault(x => x.Codigo == (string.IsNullOrWhiteSpace(aviso.CodRepr) ? null : aviso.CodRepr.Trim()));
        if (destino is null)
        {
            destino = new DestinoAviso(aviso.CodRepr!.Trim(), aviso.CodRepr.Trim());
            _cboDestino.DataSource = destinos.Append(destino).ToList();
        }
        // A bound combo selects its first item when the form loads, so both selections are applied on Shown.
        Shown += (_, _) => { _cboDestino.SelectedItem = destino; _cboPrioridade.SelectedValue = aviso.Prioridade; };
        _dtpInicio.Value = aviso.DataInicio;
        // The value is set before Checked, since giving the picker a value may tick its box.
        _dtpFim.Value = aviso.DataFim ?? aviso.DataInicio;
        _dtpFim.Checked = aviso.DataFim.HasValue;
        _chkAtivo.Checked = aviso.Ativo;
    }
}
