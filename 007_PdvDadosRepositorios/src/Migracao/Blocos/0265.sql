-- Bloco 265: a marca da revenda na loja (cores, logos e a data da última alteração).
alter table tb_loja
    add column cor_primaria text,
    add column cor_secundaria text,
    add column cor_logo text,
    add column logo_topbar text,
    add column logo_icone text,
    add column logo_cadastro text,
    add column dta_alteracao_marca text;
