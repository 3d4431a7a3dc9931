/*
 * Holds one customer record as a plain mutable class with no logic of its own: identifiers,
 * contact and address data, tax documents, commercial settings, nullable dates, local creation and
 * change bookkeeping, and a synchronization state.
 */
using System;

namespace OFF.Models
{
    public sealed class Cliente
    {
        public long IdLocal { get; set; }
        public string CodCliAsix { get; set; }
        /// <summary>
        /// This is the only string property with a default, so it starts as an empty string, while
        /// every other string stays null until assigned.
        /// </summary>
        public string CodCliWeb { get; set; } = "";
        public string RazaoSocial { get; set; }
        public string NomeFantasia { get; set; }
        public string Contato { get; set; }
        public string Fone01 { get; set; }
        public string Fone02 { get; set; }
        public string Endereco { get; set; }
        public string Numero { get; set; }
        public string Complemento { get; set; }
        public string Bairro { get; set; }
        public string CEP { get; set; }
        public string Municipio { get; set; }
        public string Estado { get; set; }
        public string Segmento { get; set; }
        public string TipoPessoa { get; set; }
        public string CNPJ { get; set; }
        public string CPF { get; set; }
        /// <summary>
        /// Nothing here derives this from CNPJ or CPF, so the code that fills the record must keep
        /// them consistent.
        /// </summary>
        public string DocumentoNormalizado { get; set; }
        public string IE { get; set; }
        public string RG { get; set; }
        public string InscMunicipal { get; set; }
        public string InscProdRural { get; set; }
        public string Suframa { get; set; }
        public DateTime? DataAberturaNascimento { get; set; }
        public string Email { get; set; }
        public string EmailWorkFlow { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Nullable, so null is a third state distinct from false.
        /// </summary>
        public bool? Liberado { get; set; }
        public string Usuario { get; set; }
        public string CondPag { get; set; }
        public string ModeloPedVend { get; set; }
        public string TipoVenda { get; set; }
        public string Repres { get; set; }
        public string Observacao { get; set; }
        public DateTime? DataInclusao { get; set; }
        public DateTime? DataAlteracao { get; set; }
        public DateTime? DataUltimoPedido { get; set; }
        public string TipoCliente { get; set; }
        public string RedeSocial { get; set; }
        public DateTime? DataUltimoNFe { get; set; }
        public string SiteDominio { get; set; }
        public string OrigemCliente { get; set; }
        /// <summary>
        /// Unlike the nullable dates above, this and DataAlteracaoLocal are never null and hold
        /// DateTime.MinValue if never assigned.
        /// </summary>
        public DateTime DataCriacaoLocal { get; set; }
        public DateTime DataAlteracaoLocal { get; set; }
        public string UsuarioAlteracaoLocal { get; set; }
        /// <summary>
        /// Left unset, this holds the SituacaoSincronizacao value zero.
        /// </summary>
        public SituacaoSincronizacao Situacao { get; set; }
    }
}
