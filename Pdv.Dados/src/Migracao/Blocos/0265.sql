-- Bloco 265: a marca da revenda na loja (cores, logos e a data da última alteração).
alter table tb_loja
    add column if not exists cor_primaria text,
    add column if not exists cor_secundaria text,
    add column if not exists cor_logo text,
    add column if not exists logo_topbar text,
    add column if not exists logo_icone text,
    add column if not exists logo_cadastro text,
    add column if not exists dta_alteracao_marca text;
