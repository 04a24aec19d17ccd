-- Bloco 213: usuário ativo ou inativo (nas bases antigas a coluna fica nula, lida como ativo).
alter table tb_usuario add column if not exists flg_status boolean default true;
